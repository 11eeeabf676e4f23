/*
 * Lists five repair operations: three DISM health levels and two SFC modes.
 */
namespace Evdebex.Core.Repair;

/// <summary>
/// The component-repair operations Evdebex offers. The closed set doubles as
/// the allowlist: a caller can only ever select one of these.
/// </summary>
public enum RepairKind
{
    DismCheckHealth,
    DismScanHealth,
    DismRestoreHealth,
    SfcVerifyOnly,
    SfcScanNow,
}
