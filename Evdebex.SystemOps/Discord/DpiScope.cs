/*
 * Selects whether the bypass tool applies to Discord or to all traffic.
 */
namespace Evdebex.SystemOps.Discord;

public enum DpiScope
{
    Discord,
    All
}
