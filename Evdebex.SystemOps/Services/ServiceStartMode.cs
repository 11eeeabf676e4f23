/*
 * Service start modes, ranging from boot-time through delayed automatic to disabled.
 */
namespace Evdebex.SystemOps.Services;

public enum ServiceStartMode
{
    Boot,
    System,
    Automatic,
    AutomaticDelayed,
    Manual,
    Disabled
}
