using System.Diagnostics.CodeAnalysis;

namespace Evdebex.Core.Changes;

/// <summary>
/// A snapshot of the OS and machine facts optimization actions branch on.
/// Immutable value object so actions can be unit-tested with a fabricated
/// profile instead of probing the real machine.
/// </summary>
public sealed record SystemProfile(int WindowsBuild)
{
    /// <summary>The running machine's profile.</summary>
    public static SystemProfile Current { get; } = new(Environment.OSVersion.Version.Build);

    /// <summary>Windows 11, by build number — RTM is 22000.</summary>
    public bool IsWindows11 => WindowsBuild >= 22000;

    /// <summary>HAGS needs Windows 11 plus a capable GPU/driver.</summary>
    public bool HardwareSchedulingSupported { get; init; }

    /// <summary>Power scheme GUIDs present on this system.</summary>
    [SuppressMessage(
        "Design",
        "CA1825:Avoid zero-length array allocations",
        Justification = "Immutable record defaults must initialize without mutable shared state.")]
    public IReadOnlyCollection<Guid> PowerSchemes { get; init; } = Array.Empty<Guid>();

    /// <summary>Names of services known to be installed.</summary>
    [SuppressMessage(
        "Design",
        "CA1825:Avoid zero-length array allocations",
        Justification = "Immutable record defaults must initialize without mutable shared state.")]
    public IReadOnlyCollection<string> InstalledServices { get; init; } = Array.Empty<string>();
}
