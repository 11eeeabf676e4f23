/*
 * Bit flags selecting which memory areas a clean targets. Each area owns its own bit, so any set
 * of areas can be combined with a bitwise OR.
 */
namespace Evdebex.Core.Memory;

/// <summary>
/// The memory areas a clean can target, combinable as flags.
/// </summary>
[Flags]
public enum MemoryAreas
{
    /// <summary>
    /// Zero means no area is selected. For example, ProcessWorkingSets | StandbyList is 1 + 16 =
    /// 17.
    /// </summary>
    None = 0,

    /// <summary>Trims process working sets.</summary>
    ProcessWorkingSets = 1 << 0,

    /// <summary>Trims the system file cache working set.</summary>
    SystemFileCache = 1 << 1,

    /// <summary>Flushes modified file-cache pages to disk.</summary>
    ModifiedFileCache = 1 << 2,

    /// <summary>Flushes modified pages to disk.</summary>
    ModifiedPageList = 1 << 3,

    /// <summary>Discards standby-list contents.</summary>
    StandbyList = 1 << 4,

    /// <summary>Discards low-priority standby-list contents.</summary>
    LowPriorityStandbyList = 1 << 5,

    /// <summary>Purges the registry cache.</summary>
    RegistryCache = 1 << 6,
}
