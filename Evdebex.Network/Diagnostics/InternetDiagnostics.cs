/*
 * Runs the "why won't my internet open?" chain in order: adapter, address, gateway, internet, DNS,
 * HTTP, proxy. Each finished step is reported at once and collected. A step whose prerequisite
 * failed (no adapter, no internet, no name resolution) is Skipped, and every network probe has its
 * own timeout. Only a failed DNS lookup while the internet answers carries the advice to change
 * DNS. The probe targets are settable so that they can point at this machine.
 */
using System.Diagnostics;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

using Evdebex.Network.Adapters;

namespace Evdebex.Network.Diagnostics;

/// <summary>"İnternetim neden açılmıyor?" tanılaması.</summary>
public static class InternetDiagnostics
{
    /// <summary>Tek bir ağ sınamasının beklediği en uzun süre.</summary>
    public static TimeSpan StepTimeout { get; } = TimeSpan.FromSeconds(5);

    /// <summary>Ad çözümlemeden, yalnız adresle bağlanılan uç (internet adımı).</summary>
    public static IPEndPoint InternetProbe { get; set; } = new(IPAddress.Parse("1.1.1.1"), 443);

    /// <summary>DNS adımında çözümlenen ad.</summary>
    public static string DnsProbeHost { get; set; } = "www.msftconnecttest.com";

    /// <summary>HTTP adımında istenen adres.</summary>
    public static Uri HttpProbe { get; set; } = new("http://www.msftconnecttest.com/connecttest.txt");

    public static async Task<IReadOnlyList<DiagnosticResult>> RunAsync(
        IProgress<DiagnosticResult>? progress, CancellationToken cancellationToken)
    {
        var results = new List<DiagnosticResult>();
        void Report(DiagnosticStep step, DiagnosticStatus status, string detail, string? advice = null, params object[] args)
        {
            var result = new DiagnosticResult(step, status, detail, args, advice);
            results.Add(result);
            progress?.Report(result);
        }

        // Adapters come gateway-first, so the first one is the one the traffic takes.
        NetworkAdapterInfo? adapter = NetworkAdapters.List().FirstOrDefault();
        if (adapter is null)
            Report(DiagnosticStep.Adapter, DiagnosticStatus.Fail, "Diag_Adapter_None", "Diag_Adv_CheckCable");
        else
            Report(DiagnosticStep.Adapter, DiagnosticStatus.Pass, "Diag_Adapter_Ok", null, adapter.Name);

        if (adapter is null)
            Report(DiagnosticStep.Address, DiagnosticStatus.Skipped, "Diag_Skipped");
        else if (adapter.IPv4Addresses.Count > 0)
            Report(DiagnosticStep.Address, DiagnosticStatus.Pass, "Diag_Address_Ok", null, adapter.IPv4Addresses[0]);
        else
            Report(DiagnosticStep.Address, DiagnosticStatus.Fail,
                adapter.HasLinkLocalIPv4Only ? "Diag_Address_LinkLocal" : "Diag_Address_None", "Diag_Adv_RestartRouter");

        string? gateway = adapter?.Gateways.FirstOrDefault(
            g => IPAddress.Parse(g).AddressFamily == AddressFamily.InterNetwork);
        if (adapter is null)
            Report(DiagnosticStep.Gateway, DiagnosticStatus.Skipped, "Diag_Skipped");
        else if (gateway is null)
            Report(DiagnosticStep.Gateway, DiagnosticStatus.Fail, "Diag_Gateway_None", "Diag_Adv_RestartRouter");
        else if (await TimeAsync(async t =>
                 {
                     using var ping = new Ping();
                     return (await ping.SendPingAsync(IPAddress.Parse(gateway), StepTimeout, null, null, t)
                         .ConfigureAwait(false)).Status == IPStatus.Success;
                 }, cancellationToken).ConfigureAwait(false) is { } pingTime)
            Report(DiagnosticStep.Gateway, DiagnosticStatus.Pass, "Diag_Gateway_Ok", null, gateway, Ms(pingTime));
        else
            // Some routers don't answer pings at all, so a silent gateway is only a warning.
            Report(DiagnosticStep.Gateway, DiagnosticStatus.Warning, "Diag_Gateway_NoReply", null, gateway);

        TimeSpan? internet = adapter is null ? null : await TimeAsync(async t =>
        {
            using var client = new TcpClient(InternetProbe.AddressFamily);
            await client.ConnectAsync(InternetProbe, t).ConfigureAwait(false);
            return true;
        }, cancellationToken).ConfigureAwait(false);
        if (adapter is null)
            Report(DiagnosticStep.Internet, DiagnosticStatus.Skipped, "Diag_Skipped");
        else if (internet is { } internetTime)
            Report(DiagnosticStep.Internet, DiagnosticStatus.Pass, "Diag_Internet_Ok", null, Ms(internetTime));
        else
            Report(DiagnosticStep.Internet, DiagnosticStatus.Fail, "Diag_Internet_Fail", "Diag_Adv_RestartRouter");

        // Addresses answer but names don't: that is the case a DNS change mends.
        TimeSpan? dns = internet is null ? null : await TimeAsync(async t =>
            (await System.Net.Dns.GetHostAddressesAsync(DnsProbeHost, t).ConfigureAwait(false)).Length > 0,
            cancellationToken).ConfigureAwait(false);
        if (internet is null)
            Report(DiagnosticStep.Dns, DiagnosticStatus.Skipped, "Diag_Skipped");
        else if (dns is { } dnsTime)
            Report(DiagnosticStep.Dns, DiagnosticStatus.Pass, "Diag_Dns_Ok", null, DnsProbeHost, Ms(dnsTime));
        else
            Report(DiagnosticStep.Dns, DiagnosticStatus.Fail, "Diag_Dns_Fail", "Diag_Adv_ChangeDns", DnsProbeHost);

        if (dns is null)
            Report(DiagnosticStep.Http, DiagnosticStatus.Skipped, "Diag_Skipped");
        else if (await TimeAsync(async t =>
                 {
                     using var http = new HttpClient();
                     using HttpResponseMessage response = await http.GetAsync(HttpProbe, t).ConfigureAwait(false);
                     return response.IsSuccessStatusCode;
                 }, cancellationToken).ConfigureAwait(false) is { } httpTime)
            Report(DiagnosticStep.Http, DiagnosticStatus.Pass, "Diag_Http_Ok", null, Ms(httpTime));
        else
            Report(DiagnosticStep.Http, DiagnosticStatus.Fail, "Diag_Http_Fail", "Diag_Adv_CheckProxy");

        // The system proxy (on Windows, the Internet Options setting) that HttpClient also takes.
        Uri? proxy = HttpClient.DefaultProxy.GetProxy(HttpProbe);
        if (proxy is null || HttpClient.DefaultProxy.IsBypassed(HttpProbe))
            Report(DiagnosticStep.Proxy, DiagnosticStatus.Pass, "Diag_Proxy_None");
        else
            Report(DiagnosticStep.Proxy, DiagnosticStatus.Warning, "Diag_Proxy_On", "Diag_Adv_CheckProxy", proxy.Authority);

        return results;
    }

    /// <summary>
    /// The time a probe took when it succeeded within StepTimeout; null when it failed or timed
    /// out. Only the caller's own cancellation is thrown.
    /// </summary>
    private static async Task<TimeSpan?> TimeAsync(Func<CancellationToken, Task<bool>> probe,
        CancellationToken cancellationToken)
    {
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        cts.CancelAfter(StepTimeout);
        var watch = Stopwatch.StartNew();
        try
        {
            return await probe(cts.Token).ConfigureAwait(false) ? watch.Elapsed : null;
        }
        catch (Exception ex) when ((ex is SocketException or OperationCanceledException
                                       or HttpRequestException or PingException)
                                   && !cancellationToken.IsCancellationRequested)
        {
            return null;
        }
    }

    /// <summary>Whole milliseconds, at least 1.</summary>
    private static object Ms(TimeSpan time) => Math.Max(1, (int)Math.Round(time.TotalMilliseconds));
}
