/*
 * Facts about the memory areas: the order a clean runs them in, which ones rest on undocumented
 * system calls, and which ones need administrator rights. Working-set trimming runs without
 * elevation (it trims what the user may open), so the automatic clean needs no helper.
 */
namespace Evdebex.Core.Memory;

public static class MemoryAreaInfo
{
    /// <summary>Every known area.</summary>
    public const MemoryAreas All =
        MemoryAreas.ProcessWorkingSets | MemoryAreas.SystemFileCache | MemoryAreas.ModifiedFileCache
        | MemoryAreas.ModifiedPageList | MemoryAreas.StandbyList | MemoryAreas.LowPriorityStandbyList
        | MemoryAreas.RegistryCache;

    /// <summary>The areas cleaned through NtSetSystemInformation, which Windows does not document.</summary>
    public const MemoryAreas Undocumented =
        MemoryAreas.ModifiedPageList | MemoryAreas.StandbyList | MemoryAreas.LowPriorityStandbyList
        | MemoryAreas.RegistryCache;

    /// <summary>
    /// Working sets first, then the file caches, then the modified pages are written out before
    /// the standby lists are emptied, and the registry cache last.
    /// </summary>
    public static IReadOnlyList<MemoryAreas> ExecutionOrder { get; } =
    [
        MemoryAreas.ProcessWorkingSets,
        MemoryAreas.SystemFileCache,
        MemoryAreas.ModifiedFileCache,
        MemoryAreas.ModifiedPageList,
        MemoryAreas.StandbyList,
        MemoryAreas.LowPriorityStandbyList,
        MemoryAreas.RegistryCache,
    ];

    /// <summary>Whether any of the areas rests on an undocumented call.</summary>
    public static bool IsUndocumented(MemoryAreas areas) => (areas & Undocumented) != 0;

    /// <summary>Whether any of the areas needs administrator rights; working sets alone do not.</summary>
    public static bool RequiresAdministrator(MemoryAreas areas) =>
        (Sanitize(areas) & ~MemoryAreas.ProcessWorkingSets) != 0;

    /// <summary>The single areas of a mask, in execution order.</summary>
    public static IReadOnlyList<MemoryAreas> Split(MemoryAreas areas) =>
        ExecutionOrder.Where(a => (areas & a) == a).ToList();

    /// <summary>Drops bits that name no area.</summary>
    public static MemoryAreas Sanitize(MemoryAreas areas) => areas & All;
}
