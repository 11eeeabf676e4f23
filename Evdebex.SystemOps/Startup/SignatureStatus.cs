/*
 * The possible outcomes of a startup entry's signature check, including not checked.
 */
namespace Evdebex.SystemOps.Startup;

public enum SignatureStatus
{
    Verified,
    Invalid,
    NoEmbeddedSignature,
    NotChecked
}
