/*
 * Enum separating a normal user process from an elevated one.
 */
namespace Evdebex.Core.Changes;

/// <summary>The privilege level a process runs with.</summary>
public enum PrivilegeLevel
{
    User,
    Administrator,
}
