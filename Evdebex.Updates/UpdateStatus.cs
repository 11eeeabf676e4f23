/*
 * Enums naming the outcome of an update check and, on failure, the reason that UpdateException
 * carries.
 */
namespace Evdebex.Updates;

public enum UpdateStatus
{
    NotConfigured,
    UpToDate,
    Available,
    Failed,
}

public enum UpdateFailure
{
    None,
    NotConfigured,
    InsecureAddress,
    Network,
    ManifestTooLarge,
    ManifestInvalid,
    SignatureInvalid,
    WrongProduct,
    VersionInvalid,
    Downgrade,
    UnsupportedWindows,
    SizeMismatch,
    HashMismatch,
    SetupVersionMismatch,
    Cancelled,
}
