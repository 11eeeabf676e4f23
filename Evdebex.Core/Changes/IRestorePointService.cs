/*
 * Has one async method, and callers read the returned outcome to decide whether to warn before
 * applying.
 */
namespace Evdebex.Core.Changes;

/// <summary>
/// Creates a System Protection restore point before changes are applied.
/// </summary>
public interface IRestorePointService
{
    Task<RestorePointResult> CreateAsync(string description, CancellationToken cancellationToken);
}
