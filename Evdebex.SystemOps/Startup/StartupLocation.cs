/*
 * The per-user and machine-wide places a startup entry can come from.
 */
namespace Evdebex.SystemOps.Startup;

public enum StartupLocation
{
    UserRun,
    MachineRun,
    MachineRun32,
    UserFolder,
    CommonFolder
}
