/*
 * Minimal shutdown contract made of an identifying name and a synchronous Shutdown call.
 */
namespace Evdebex.Core.Lifetime;

/// <summary>
/// A named component that takes part in application shutdown.
/// </summary>
public interface IShutdownParticipant
{
    string Name { get; }

    void Shutdown();
}
