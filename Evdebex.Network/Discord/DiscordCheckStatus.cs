namespace Evdebex.Network.Discord;

/// <summary>
/// The outcome of one Discord connectivity probe. The codes are stable — reordering or
/// renumbering silently changes what every downstream report means. Append-only.
/// </summary>
public enum DiscordCheckStatus
{
    /// <summary>The probe succeeded.</summary>
    Ok,

    /// <summary>The host name did not resolve — a local-DNS block (or no network at all).</summary>
    DnsFailed,

    /// <summary>Resolved, but the TCP connect failed — firewall/ISP block, or the host is simply down.</summary>
    ConnectFailed,

    /// <summary>The TCP connect succeeded but the TLS handshake failed.</summary>
    TlsBlocked,

    /// <summary>The server certificate was rejected.</summary>
    CertificateInvalid,
}
