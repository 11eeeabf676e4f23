/*
 * One program that starts with Windows, as StartupScanner finds it: where it comes from, the
 * StartupApproved value that turns it on and off, and what is known of its file. Id is the
 * approved path, which names the entry's own value and so stays the same from scan to scan.
 */
using Evdebex.Core.Changes;

namespace Evdebex.SystemOps.Startup;

public sealed record StartupEntry(
    string Name,
    string Command,
    StartupLocation Location,
    string ApprovedPath,
    PrivilegeLevel Privilege,
    bool Enabled,
    string? ExecutablePath,
    bool FileExists,
    SignatureStatus Signature,
    string? Publisher,
    bool IsProtected,
    string? Description)
{
    /// <summary>Stable across scans; journal action ids are "startup." + Id.</summary>
    public string Id => ApprovedPath;
}
