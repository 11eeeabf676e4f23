/*
 * Names one thing a change touches: its kind (a ChangeKinds value), the kind's own path form and
 * the privilege needed to write it. It travels as JSON inside the agent's requests.
 */
namespace Evdebex.Core.Changes;

/// <summary>One target of a change: kind, path within that kind, and the privilege it needs.</summary>
public sealed record ChangeTarget(string Kind, string Path, PrivilegeLevel Privilege = PrivilegeLevel.User);
