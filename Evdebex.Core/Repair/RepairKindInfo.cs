/*
 * Facts about each repair kind that the app and the helper both need: whether it writes to the
 * system (and so earns a restore point and a warning) and whether a run can be stopped midway.
 */
namespace Evdebex.Core.Repair;

public static class RepairKindInfo
{
    /// <summary>RestoreHealth and the SFC scan repair what they find; the rest only look.</summary>
    public static bool ModifiesSystem(RepairKind kind) =>
        kind is RepairKind.DismRestoreHealth or RepairKind.SfcScanNow;

    /// <summary>DISM can be stopped; SFC runs to its end once started.</summary>
    public static bool CanCancel(RepairKind kind) =>
        kind is RepairKind.DismCheckHealth or RepairKind.DismScanHealth or RepairKind.DismRestoreHealth;
}
