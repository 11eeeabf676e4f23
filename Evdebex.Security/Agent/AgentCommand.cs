/*
 * The commands the elevated helper answers. Each request carries one of them; the request's other
 * members say what the command works on (Target and State for the change commands, Description
 * for a restore point, MemoryAreas for a clean, Repair for a DISM/SFC run).
 */
namespace Evdebex.Security.Agent;

/// <summary>Yönetici yardımcısına gönderilen komutlar.</summary>
public enum AgentCommand
{
    /// <summary>Answers Success; tells the client the helper is alive.</summary>
    Ping,

    /// <summary>Answers Success with the current repair status.</summary>
    Status,

    /// <summary>Reads the current state of the request's Target into the response's State.</summary>
    Capture,

    /// <summary>Writes the request's State to its Target.</summary>
    Apply,

    /// <summary>Creates a System Restore point named after the request's Description.</summary>
    CreateRestorePoint,

    /// <summary>Cleans the request's MemoryAreas with administrator rights.</summary>
    CleanMemory,

    /// <summary>Starts the request's Repair in the background and answers at once.</summary>
    StartRepair,

    /// <summary>Answers the status of the current or last repair.</summary>
    RepairStatus,

    /// <summary>Stops a repair that can be cancelled.</summary>
    CancelRepair,
}
