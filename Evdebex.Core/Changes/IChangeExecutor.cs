namespace Evdebex.Core.Changes;

/// <summary>
/// Reads current state and applies individual change targets. Optimization
/// actions use this to snapshot before mutating and to roll back afterwards.
/// </summary>
public interface IChangeExecutor
{
    /// <summary>Reads the current state of <paramref name="target"/>.</summary>
    Task<string> CaptureAsync(ChangeTarget target, CancellationToken cancellationToken);

    /// <summary>Writes <paramref name="state"/> back to <paramref name="target"/>.</summary>
    Task ApplyAsync(ChangeTarget target, string state, CancellationToken cancellationToken);

    /// <summary>Whether two state strings are equivalent for this target kind.</summary>
    bool StatesEqual(ChangeTarget target, string a, string b);

    /// <summary>Human-readable description of a state string, used in plan previews.</summary>
    string Describe(ChangeTarget target, string state);
}

/// <summary>Handles a single change kind (registry, services, …).</summary>
public interface IChangeHandler
{
    /// <summary>Wire value matching <see cref="ChangeKinds"/>.</summary>
    string Kind { get; }

    /// <summary>Reads the current state at <paramref name="path"/>.</summary>
    string Capture(string path);

    /// <summary>Writes <paramref name="state"/> at <paramref name="path"/>.</summary>
    void Apply(string path, string state);

    /// <summary>Whether two state strings are equivalent.</summary>
    bool StatesEqual(string a, string b);

    /// <summary>Human-readable description of a state string.</summary>
    string Describe(string state);
}
