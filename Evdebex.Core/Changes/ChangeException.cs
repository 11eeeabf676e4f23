/*
 * Exception thrown when a change cannot be applied or rolled back. Callers set its two init-only
 * flags through an object initializer on any of the three standard constructors.
 */
namespace Evdebex.Core.Changes;

/// <summary>
/// Raised when a change cannot be applied or rolled back. The two flags let the
/// presentation layer distinguish "needs to re-launch elevated" from a genuine
/// failure without string-matching on the message.
/// </summary>
public sealed class ChangeException : Exception
{
    public ChangeException()
    {
    }

    public ChangeException(string message)
        : base(message)
    {
    }

    public ChangeException(string message, Exception innerException)
        : base(message, innerException)
    {
    }

    /// <summary>
    /// Defaults to false, so an exception built without an initializer reads as a genuine failure.
    /// </summary>
    public bool ElevationDenied { get; init; }

    public bool AccessDenied { get; init; }
}
