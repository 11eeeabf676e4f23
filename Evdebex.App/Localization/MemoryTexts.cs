/*
 * Turns memory-service results into display text and a visual kind that all pages share. Step
 * chooses a sentence by outcome, with area-specific wording for successful process and disk-cache
 * steps, and appends the raw error through Error. StepKind maps the same outcome to the common
 * kind names. Snapshot formats a reading through Units.Bytes. Area names come from "MemArea_"
 * keys, so every text follows the current Loc language.
 */
using System.Globalization;
using Evdebex.Core.Memory;
using Evdebex.Hardware.Memory;

namespace Evdebex.App.Localization;

/// <summary>
/// What the memory services say, in words the user wants to read — kept in one place for all pages.
/// </summary>
public static class MemoryTexts
{
    /// <summary>The name of a memory area, as the pages show it.</summary>
    public static string AreaTitle(MemoryAreas area) => Loc.Instance["MemArea_" + area];

    /// <summary>What the step proved, in words the user wants to read.</summary>
    /// <remarks>
    /// Every sentence goes through <c>Loc</c>; only the service's raw error detail is appended
    /// as it came.
    /// </remarks>
    public static string Step(MemoryStepResult step)
    {
        // Throws for a null step before any outcome is read.
        ArgumentNullException.ThrowIfNull(step);

        // Arms are tried in order, so the two area-specific Ok arms must stay above the plain Ok
        // arm, or it would catch them. Failed and any unlisted outcome fall to the last arm.
        return step.Outcome switch
        {
            MemoryStepOutcome.Succeeded when step.Area == MemoryAreas.ProcessWorkingSets =>
                Loc.Instance.Format("Mem_Step_Processes", step.Processed, step.Protected, step.Denied),
            MemoryStepOutcome.Succeeded when step.Area == MemoryAreas.ModifiedFileCache =>
                Loc.Instance.Format("Mem_Step_Volumes", step.Processed),
            MemoryStepOutcome.Succeeded => Loc.Instance["Mem_Step_Ok"],
            MemoryStepOutcome.Partial => Loc.Instance.Format("Mem_Step_Partial", step.Processed, step.Denied, Error(step)),
            MemoryStepOutcome.NeedsAdministrator => Loc.Instance["Mem_Step_NeedsAdmin"],
            MemoryStepOutcome.NotSupported => Loc.Instance["Mem_Step_NotSupported"],
            _ => Loc.Instance.Format("Mem_Step_Failed", Error(step)),
        };
    }

    /// <summary>
    /// Outcome → visual kind, here and nowhere else, so every page shows the same opinion.
    /// </summary>
    public static string StepKind(MemoryStepResult step) => step.Outcome switch
    {
        MemoryStepOutcome.Succeeded => "Good",
        MemoryStepOutcome.Partial => "Attention",
        MemoryStepOutcome.Failed => "Danger",
        _ => "Neutral",
    };

    /// <summary>
    /// A null reading gives the not-available text. Otherwise used, available and free sizes fill
    /// the placeholders in that order.
    /// </summary>
    public static string Snapshot(MemoryReading? r)
    {
        // Free memory is shown as "—" when the reading does not include it.
        return r is null
            ? Loc.Instance["Mem_NotAvailable"]
            : Loc.Instance.Format(
                "Mem_SnapshotText",
                Units.Bytes(r.UsedBytes),
                Units.Bytes(r.AvailableBytes),
                r.FreeBytes is { } free ? Units.Bytes(free) : "—");
    }

    // Kernel messages are shown unedited, with the error code in hex when there is one.
    private static string Error(MemoryStepResult step) =>
        string.IsNullOrEmpty(step.Message)
            ? "0x" + step.ErrorCode.ToString("X8", CultureInfo.InvariantCulture)
            : step.ErrorCode == 0
                ? step.Message
                : step.Message + " (0x" + step.ErrorCode.ToString("X8", CultureInfo.InvariantCulture) + ")";
}
