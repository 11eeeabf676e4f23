/*
 * The state of one DISM or SFC run as the helper reports it over the pipe: what runs, how far it
 * is, and at the end the verdict, the tool's code and Windows' own message. For SFC the summary of
 * its CBS log rides along.
 */
namespace Evdebex.Core.Repair;

/// <summary>Bir onarım çalıştırmasının anlık durumu.</summary>
public sealed record RepairStatus
{
    /// <summary>Nothing has run yet.</summary>
    public static RepairStatus Idle { get; } = new();

    public RepairKind Kind { get; init; }

    public RepairState State { get; init; }

    public RepairVerdict Verdict { get; init; }

    /// <summary>SFC's exit code, or DISM's HRESULT.</summary>
    public int? Code { get; init; }

    public string? WindowsMessage { get; init; }

    public DateTime? StartedUtc { get; init; }

    public DateTime? FinishedUtc { get; init; }

    /// <summary>The tool's own percentage, when its output gave one.</summary>
    public double? Percent { get; init; }

    public bool RebootRequired { get; init; }

    /// <summary>What the CBS log says about an SFC run; null for DISM or when there is no log.</summary>
    public SfcLogSummary? Sfc { get; init; }

    public bool IsActive => State == RepairState.Running;
}

/// <summary>The SFC lines of the CBS log that belong to one run.</summary>
public sealed record SfcLogSummary
{
    public int Lines { get; init; }

    public int Violations { get; init; }

    public int CannotRepair { get; init; }

    public int Unrecognized { get; init; }

    public bool VerifyCompleted { get; init; }

    /// <summary>The files the log names as damaged.</summary>
    public IReadOnlyList<string> Files { get; init; } = [];
}
