/*
 * Tests whether each listed chat-service host can be reached, stopping at the first stage that
 * fails. Each host is resolved to IPv4 only, and its first address gets a TCP connection to port
 * 443. Then a TLS handshake runs with the host name as the target, and the result is sorted into a
 * DiscordCheckStatus. A single timeout covers both the connect and the handshake. Cancellation by
 * the caller's token is rethrown rather than reported as a status.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;

namespace Evdebex.Network.Discord;

/// <summary>Discord erişim sınaması tipi.</summary>
public sealed record DiscordCheck(
    string Host,
    DiscordCheckStatus Status,
    IPAddress? Address,
    TimeSpan? Elapsed,
    string? Error);

/// <summary>Discord erişim sınaması.</summary>
public static class DiscordProbe
{
    /// <summary>
    /// Kontrol edilen konaklar: Discord ana siteler, geçit ve CDN uçları.
    /// </summary>
    public static IReadOnlyList<string> Hosts { get; } =
        ["discord.com", "gateway.discord.gg", "cdn.discordapp.com"];

    /// <summary>
    /// Tüm konakları altı saniyelik zaman aşımıyla aynı anda sınar.
    /// </summary>
    public static Task<DiscordCheck[]> CheckAllAsync(CancellationToken ct) =>
        Task.WhenAll(
            Hosts.Select(h => CheckAsync(h, TimeSpan.FromSeconds(6), ct)));

    /// <summary>
    /// Tek bir konak için tam sınama. Yalnızca bağlantı yetmez; TLS devralması
    /// da tamamlanır, çünkü DPI sistemleri tam tam bu aşamada bağlantıyı keser.
    /// </summary>
    public static async Task<DiscordCheck> CheckAsync(string host,
        TimeSpan timeout, CancellationToken ct)
    {
        // IPv4'e zorlanır.
        IPAddress[] resolved;
        try
        {
            // Only SocketException is caught here, so cancellation by the caller propagates out of
            // CheckAsync.
            resolved = await System.Net.Dns.GetHostAddressesAsync(host,
                AddressFamily.InterNetwork, ct).ConfigureAwait(false);
        }
        catch (SocketException ex)
        {
            return new DiscordCheck(host, DiscordCheckStatus.DnsFailed, null, null, ex.Message);
        }

        // A lookup that succeeds with no IPv4 addresses is still reported as DnsFailed, with no
        // error text. Only the first address is tried.
        IPAddress? address = resolved.Length > 0 ? resolved[0] : null;
        if (address is null)
            return new DiscordCheck(host, DiscordCheckStatus.DnsFailed, null, null, null);

        // The timeout is linked to the caller's token, so either one stops the connect and the
        // handshake that share it.
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        cts.CancelAfter(timeout);

        using var client = new TcpClient(AddressFamily.InterNetwork);
        try
        {
            // When only the timeout fired, the filter below reports ConnectFailed. When the caller
            // cancelled, the exception propagates.
            await client.ConnectAsync(address, 443, cts.Token).ConfigureAwait(false);
        }
        catch (Exception ex) when ((ex is SocketException or OperationCanceledException)
                                   && !ct.IsCancellationRequested)
        {
            return new DiscordCheck(host, DiscordCheckStatus.ConnectFailed, address, null, ex.Message);
        }

        // Stays true unless the validation callback runs and sees a policy error. A failure before
        // validation is therefore never classed as a certificate problem.
        bool certificateOk = true;
        var watch = Stopwatch.StartNew();
        try
        {
            // Disposing the SslStream also closes the network stream under it.
            await using var ssl = new SslStream(client.GetStream(), leaveInnerStreamOpen: false,
                userCertificateValidationCallback: (_, _, _, errors) =>
                {
                    // Any policy error, such as a name mismatch or a broken chain, rejects the
                    // certificate and records that rejection for the catch filters.
                    certificateOk = errors == SslPolicyErrors.None;
                    return certificateOk;
                });

            // TargetHost sends the host name in the handshake and is the name the certificate is
            // checked against.
            await ssl.AuthenticateAsClientAsync(
                new SslClientAuthenticationOptions { TargetHost = host }, cts.Token).ConfigureAwait(false);
            watch.Stop();

            // Elapsed covers only the TLS handshake, not the lookup or the TCP connect.
            return new DiscordCheck(host, DiscordCheckStatus.Ok, address, watch.Elapsed, null);
        }
        catch (AuthenticationException ex) when (!certificateOk)
        {
            // Sertifika doğrulanamadı: TLS engellemesinden ayrı bir tanı.
            return new DiscordCheck(host, DiscordCheckStatus.CertificateInvalid, address, null, ex.Message);
        }
        catch (Exception ex) when (ex is IOException or AuthenticationException or SocketException
                                   || ex is OperationCanceledException && !ct.IsCancellationRequested)
        {
            // Reached when the certificate was accepted or never checked, or when the timeout
            // fired during the handshake. The catch above must come first so that certificate
            // rejections are not reported here. The inner exception's message is used when there
            // is one.
            return new DiscordCheck(host, DiscordCheckStatus.TlsBlocked, address, null,
                (ex.InnerException ?? ex).Message);
        }
    }
}
