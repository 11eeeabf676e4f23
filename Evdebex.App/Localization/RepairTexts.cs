/*
 * Derives the text, kind and code line for one repair run. The Failed and Cancelled states
 * override the verdict everywhere. Otherwise resource keys are built from enum names, so adding a
 * verdict or kind needs matching Rep_ keys, or Loc shows the key in brackets. SFC scan and verify
 * are grouped apart from every other kind, which is treated as DISM, for explanations, codes and
 * the log summary.
 */
using System.Globalization;
using Evdebex.Core.Repair;

namespace Evdebex.App.Localization;

/// <summary>
/// Translates <see cref="RepairStatus"/> into text the user can read.
/// Views take a <see cref="RepairStatus"/> and call these rather than formatting its fields themselves.
/// </summary>
public static class RepairTexts
{
    /// <summary>Verdict → Turkish/English sentence.</summary>
    public static string Verdict(RepairStatus s)
    {
        ArgumentNullException.ThrowIfNull(s);
        // In any other state the key comes from the verdict name, for example "Rep_V_Repaired".
        return s.State switch
        {
            RepairState.Failed => Loc.Instance["Rep_V_Failed"],
            RepairState.Cancelled => Loc.Instance["Rep_V_Cancelled"],
            _ => Loc.Instance["Rep_V_" + s.Verdict],
        };
    }

    /// <summary>
    /// The explanation shown under the verdict. SFC and DISM get separate strings.
    /// </summary>
    public static string Explanation(RepairStatus s)
    {
        ArgumentNullException.ThrowIfNull(s);

        // These two states use "Rep_E_Failed" or "Rep_E_Cancelled", with no tool part.
        if (s.State is RepairState.Failed or RepairState.Cancelled)
        {
            return Loc.Instance["Rep_E_" + s.State];
        }

        // Any kind that is not one of the two SFC kinds counts as DISM.
        var tool = s.Kind is RepairKind.SfcScanNow or RepairKind.SfcVerifyOnly ? "Sfc" : "Dism";
        // For example, a DISM run with verdict Healthy gives "Rep_E_Dism_Healthy".
        var key = $"Rep_E_{tool}_{s.Verdict}";

        // A verify-only SFC run that found corruption gets its own explanation.
        if (s.Verdict == RepairVerdict.CorruptionFound && s.Kind == RepairKind.SfcVerifyOnly)
        {
            // Only this combination replaces the built key. An SfcScanNow run that found
            // corruption keeps "Rep_E_Sfc_CorruptionFound".
            key = "Rep_E_SfcVerify_CorruptionFound";
        }

        return Loc.Instance[key];
    }

    /// <summary>Map to the page's visual vocabulary ("Good"/"Attention"/"Danger"/"Neutral").</summary>
    public static string Kind(RepairStatus s)
    {
        ArgumentNullException.ThrowIfNull(s);
        // Unknown counts as Attention rather than Good, and any verdict not listed shows as
        // Danger.
        return s.State switch
        {
            RepairState.Failed => "Danger",
            RepairState.Cancelled => "Neutral",
            _ => s.Verdict switch
            {
                RepairVerdict.Healthy or RepairVerdict.Repaired => "Good",
                RepairVerdict.CorruptionFound or RepairVerdict.Unknown => "Attention",
                _ => "Danger",
            },
        };
    }

    /// <summary>
    /// The raw code behind the verdict, as Turkish/English text: SFC shows its exit code,
    /// DISM shows an HRESULT in hex.
    /// </summary>
    public static string? Code(RepairStatus s)
    {
        ArgumentNullException.ThrowIfNull(s);
        // With no recorded code, null is returned so the view can omit the line.
        if (s.Code is not { } code)
        {
            return null;
        }

        // SFC codes are shown as plain numbers. Other kinds use X8, which pads to eight hex
        // digits, so 5 becomes "0x00000005".
        return s.Kind is RepairKind.SfcScanNow or RepairKind.SfcVerifyOnly
            ? Loc.Instance.Format("Rep_ExitCode", code)
            : Loc.Instance.Format("Rep_HResult", "0x" + code.ToString("X8", CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// What the SFC log is worth as evidence — and reported *honestly when there is none*:
    /// a missing or empty log is said so instead of being shown as a clean result.
    /// </summary>
    public static string? SfcSummary(RepairStatus s)
    {
        ArgumentNullException.ThrowIfNull(s);

        // Without a parsed log, SFC runs say the log is missing, while other kinds return null
        // because they have no SFC log.
        if (s.Sfc is not { } log)
        {
            return s.Kind is RepairKind.SfcScanNow or RepairKind.SfcVerifyOnly
                ? Loc.Instance["Rep_SfcLogMissing"]
                : null;
        }

        // A zero line count reports an empty log regardless of the other counters. Otherwise the
        // counts and the yes/no verify flag fill the summary.
        return log.Lines == 0
            ? Loc.Instance["Rep_SfcLogEmpty"]
            : Loc.Instance.Format(
                "Rep_SfcLogSummary",
                log.Lines,
                log.Violations,
                log.CannotRepair,
                log.Unrecognized,
                log.VerifyCompleted ? Loc.Instance["Rep_Yes"] : Loc.Instance["Rep_No"]);
    }

    /// <summary>The name of the check, as the button and the label both use it.</summary>
    public static string Name(RepairKind kind) => Loc.Instance["Rep_Name_" + kind];
}
