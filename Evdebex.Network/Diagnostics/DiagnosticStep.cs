/*
 * Declares fixed numeric tags for the diagnostic steps, with explicit values so each keeps its
 * number whatever the declaration order.
 */
namespace Evdebex.Network.Diagnostics;

/// <summary>
/// Identifies one step of the network diagnostics chain — a <b>tag, not a sequence position</b>, so
/// never rely on these ordinals as the execution order. The numbers are stable, so append new steps
/// rather than inserting them.
/// </summary>
public enum DiagnosticStep
{
    Adapter = 0,
    Address = 1,
    Gateway = 2,
    Internet = 3,
    Dns = 4,
    Http = 5,
    Proxy = 6,
}
