namespace Evdebex.Network.Diagnostics;

/// <summary>
/// The outcome of one network diagnostic step. <b>Value order is stable</b>: a reordering silently
/// changes what stored or compared statuses mean. Append-only.
/// </summary>
public enum DiagnosticStatus
{
    /// <summary>The step verified what it claims to verify.</summary>
    Pass,

    /// <summary>Not broken, but worth the user's attention.</summary>
    Warning,

    /// <summary>The step found the property broken.</summary>
    Fail,

    /// <summary>The step had nothing to verify.</summary>
    Skipped,
}
