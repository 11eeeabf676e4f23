/*
 * Tests of the Network part's DNS jobs: the server-list rules of DnsServerHandler over
 * DnsServerState JSON, the DnsTargets path form, DnsPresets.Match and DnsProbe.MeasureAsync
 * against UDP sockets on 127.0.0.1.
 */
using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using Evdebex.Core.Changes;
using Evdebex.Network.Dns;

namespace Evdebex.Tests.Network;

public class DnsTests
{
    /// <summary>
    /// One handler is shared across the tests, which call only StatesEqual and Describe on it.
    /// </summary>
    private static readonly DnsServerHandler Handler = new();

    /// <summary>
    /// Builds the state text the handler works on from a server list. Json() with no servers gives
    /// an empty list.
    /// </summary>
    private static string Json(params string[] servers) => new DnsServerState(servers).ToJson();

    [Theory]
    [InlineData("", DnsFamily.IPv4, true)]
    [InlineData("1.1.1.1,8.8.8.8", DnsFamily.IPv4, true)]
    [InlineData("2606:4700:4700::1111", DnsFamily.IPv6, true)]
    [InlineData("1.1.1.1,1.0.0.1,8.8.8.8,8.8.4.4,9.9.9.9", DnsFamily.IPv4, false)]
    [InlineData("1.1.1", DnsFamily.IPv4, false)]
    [InlineData("dns.google", DnsFamily.IPv4, false)]
    [InlineData("2606:4700:4700::1111", DnsFamily.IPv4, false)]
    [InlineData("1.1.1.1", DnsFamily.IPv6, false)]
    [InlineData("fe80::1%3", DnsFamily.IPv6, false)]
    [InlineData("0.0.0.0", DnsFamily.IPv4, false)]
    [InlineData("224.0.0.1", DnsFamily.IPv4, false)]
    [InlineData("1.1.1.1,1.1.1.1", DnsFamily.IPv4, false)]
    public void Validate_accepts_only_usable_server_lists(string servers, DnsFamily family, bool valid)
    {
        // Splitting "" with RemoveEmptyEntries gives an empty array, which is the automatic case.
        string[] list = servers.Split(',', StringSplitOptions.RemoveEmptyEntries);
        Assert.Equal(valid, DnsServerHandler.Validate(list, family) is null);
    }

    /// <summary>
    /// The full and compressed forms of the same IPv6 address are equal. The same servers in
    /// another order are not equal, and neither are an empty list and one server.
    /// </summary>
    [Theory]
    [InlineData("1.1.1.1,8.8.8.8", "1.1.1.1,8.8.8.8", true)]
    [InlineData("2001:4860:4860:0:0:0:0:8888", "2001:4860:4860::8888", true)]
    [InlineData("1.1.1.1,8.8.8.8", "8.8.8.8,1.1.1.1", false)]
    [InlineData("", "1.1.1.1", false)]
    public void StatesEqual_compares_canonical_lists_in_order(string a, string b, bool equal) =>
        Assert.Equal(equal, Handler.StatesEqual(
            Json(a.Split(',', StringSplitOptions.RemoveEmptyEntries)),
            Json(b.Split(',', StringSplitOptions.RemoveEmptyEntries))));

    [Fact]
    public void Describe_names_servers_or_automatic()
    {
        // Describe's wording follows CurrentUICulture. It is set to en-US and restored in finally,
        // so later tests keep their culture.
        CultureInfo saved = CultureInfo.CurrentUICulture;
        CultureInfo.CurrentUICulture = new CultureInfo("en-US");
        try
        {
            Assert.Equal("1.1.1.1, 8.8.8.8", Handler.Describe(Json("1.1.1.1", "8.8.8.8")));
            Assert.Equal("Automatic (DHCP)", Handler.Describe(Json()));
        }
        finally
        {
            CultureInfo.CurrentUICulture = saved;
        }
    }

    /// <summary>
    /// Text that is not JSON, a JSON null, an object without Servers and a null entry must each
    /// raise ChangeException.
    /// </summary>
    [Theory]
    [InlineData("not json")]
    [InlineData("null")]
    [InlineData("{}")]
    [InlineData("{\"Servers\":[null]}")]
    public void Malformed_state_is_a_ChangeException(string state) =>
        Assert.Throws<ChangeException>(() => Handler.Describe(state));

    [Theory]
    [InlineData(DnsFamily.IPv4, "|v4")]
    [InlineData(DnsFamily.IPv6, "|v6")]
    public void Target_path_round_trips(DnsFamily family, string suffix)
    {
        Guid adapter = Guid.NewGuid();
        // The path is the adapter GUID in braces ("B" format) followed by "|v4" or "|v6".
        string path = DnsTargets.Path(adapter, family);

        Assert.Equal(adapter.ToString("B") + suffix, path);
        Assert.True(DnsTargets.TryParse(path, out Guid parsed, out DnsFamily parsedFamily));
        Assert.Equal((adapter, family), (parsed, parsedFamily));
    }

    /// <summary>
    /// Refused forms: an empty path, a GUID with no family part, an upper-case "V4", a colon in
    /// place of the bar, and a GUID without braces.
    /// </summary>
    [Theory]
    [InlineData("")]
    [InlineData("{6b29fc40-ca47-1067-b31d-00dd010662da}")]
    [InlineData("{6b29fc40-ca47-1067-b31d-00dd010662da}|V4")]
    [InlineData("{6b29fc40-ca47-1067-b31d-00dd010662da}:4")]
    [InlineData("6b29fc40-ca47-1067-b31d-00dd010662da|v4")]
    public void Malformed_target_path_is_refused(string path) =>
        Assert.False(DnsTargets.TryParse(path, out _, out _));

    [Fact]
    public void Every_preset_is_valid_and_matched_by_its_servers()
    {
        Assert.NotEmpty(DnsPresets.All);
        foreach (DnsPreset preset in DnsPresets.All)
        {
            Assert.Null(DnsServerHandler.Validate(preset.IPv4, DnsFamily.IPv4));
            Assert.Null(DnsServerHandler.Validate(preset.IPv6, DnsFamily.IPv6));
            Assert.NotEqual("Automatic", preset.Id);
            // The IPv4 list is reversed before matching, so Match ignores server order, unlike
            // StatesEqual.
            Assert.Same(preset, DnsPresets.Match(preset.IPv4.Reverse().ToList()));
        }
    }

    /// <summary>
    /// An empty list, part of a preset, servers mixed from different providers and a private
    /// address each match nothing.
    /// </summary>
    [Theory]
    [InlineData("")]
    [InlineData("1.1.1.1")]
    [InlineData("1.1.1.1,8.8.8.8")]
    [InlineData("192.168.1.1")]
    public void Unknown_server_list_matches_no_preset(string servers) =>
        Assert.Null(DnsPresets.Match(servers.Split(',', StringSplitOptions.RemoveEmptyEntries)));

    [Fact]
    public async Task Measure_times_a_responder_on_loopback()
    {
        // Binding to port 0 lets the system pick a free port, which Port reads back.
        using var responder = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        Task answer = AnswerOnceAsync(responder, sameId: true);

        TimeSpan? time = await DnsProbe.MeasureAsync(IPAddress.Loopback, Port(responder));

        Assert.NotNull(time);
        // Awaiting the responder makes any error in it fail the test.
        await answer;
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task Measure_gives_null_when_no_answer_comes(bool answerWithOtherId)
    {
        // In one case nothing replies. In the other, a reply comes back under a changed id. Both
        // must end in null.
        using var silent = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        Task answer = answerWithOtherId ? AnswerOnceAsync(silent, sameId: false) : Task.CompletedTask;
        var watch = Stopwatch.StartNew();

        TimeSpan? time = await DnsProbe.MeasureAsync(IPAddress.Loopback, Port(silent));

        Assert.Null(time);
        // The elapsed time must lie between half and three times Timeout. This shows the null came
        // from waiting out the timeout, even when a reply with the wrong id arrived.
        Assert.InRange(watch.Elapsed, DnsProbe.Timeout / 2, DnsProbe.Timeout * 3);
        await answer;
    }

    private static int Port(UdpClient client) => ((IPEndPoint)client.Client.LocalEndPoint!).Port;

    /// <summary>Echoes the first query back as a response (QR bit set), optionally under another id.</summary>
    private static async Task AnswerOnceAsync(UdpClient socket, bool sameId)
    {
        // The responder stops waiting after 10 seconds, so a probe that never sends cannot hang
        // the test.
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        UdpReceiveResult query = await socket.ReceiveAsync(cts.Token);
        byte[] reply = query.Buffer;
        // The high bit of header byte 2 is the DNS QR flag. Setting it turns the echoed query into
        // a response.
        reply[2] |= 0x80;
        // XOR with 0xFF changes every bit of the first id byte, so the id can never stay the same.
        if (!sameId) reply[0] ^= 0xFF;
        await socket.SendAsync(reply, query.RemoteEndPoint, cts.Token);
    }
}
