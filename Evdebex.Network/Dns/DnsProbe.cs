/*
 * Measures DNS servers and the resolver. MeasureAsync sends one UDP query for a fixed name and
 * times the first reply that carries the query's id, giving null when nothing answers within its
 * own timeout or the network fails. DetectInterceptionAsync asks an address where no DNS server
 * runs: an answer there means the queries are answered on the way, so changing servers won't help.
 * FlushResolverCache empties the Windows resolver cache through dnsapi.
 */
using System.Buffers.Binary;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;

namespace Evdebex.Network.Dns;

/// <summary>DNS gecikme ölçümü, yolda yakalama sınaması ve çözümleyici önbelleği.</summary>
public static partial class DnsProbe
{
    /// <summary>Bir sorgunun yanıt için beklediği en uzun süre.</summary>
    public static TimeSpan Timeout { get; } = TimeSpan.FromSeconds(2);

    /// <summary>
    /// DNS sunucusu çalışmayan bir adres (TEST-NET-1, RFC 5737). Buradan yanıt gelirse sorgular yolda
    /// yanıtlanıyordur.
    /// </summary>
    public static IPAddress InterceptionProbe { get; set; } = IPAddress.Parse("192.0.2.53");

    /// <summary>Ölçümde sorulan ad.</summary>
    private const string QueryName = "example.com";

    [LibraryImport("dnsapi.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool DnsFlushResolverCache();

    /// <summary>
    /// Sunucunun bir A sorgusuna yanıt süresi; yanıt gelmezse <c>null</c>. Ağ hataları atılmaz,
    /// yalnız çağıranın iptali atılır.
    /// </summary>
    public static async Task<TimeSpan?> MeasureAsync(IPAddress server, int port = 53,
        CancellationToken cancellationToken = default)
    {
        ushort id = (ushort)Random.Shared.Next(ushort.MaxValue + 1);
        byte[] query = BuildQuery(id);
        var endpoint = new IPEndPoint(server, port);

        using var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        cts.CancelAfter(Timeout);
        try
        {
            using var udp = new UdpClient(server.AddressFamily);
            var watch = Stopwatch.StartNew();
            await udp.SendAsync(query, endpoint, cts.Token).ConfigureAwait(false);
            while (true)
            {
                // Datagrams from elsewhere, or with another id, are not the answer and are skipped.
                UdpReceiveResult reply = await udp.ReceiveAsync(cts.Token).ConfigureAwait(false);
                if (reply.RemoteEndPoint.Equals(endpoint) && IsAnswerTo(reply.Buffer, id))
                    return watch.Elapsed;
            }
        }
        catch (Exception ex) when ((ex is SocketException or OperationCanceledException)
                                   && !cancellationToken.IsCancellationRequested)
        {
            return null;
        }
    }

    /// <summary>DNS sorguları yolda yanıtlanıyor mu (sunucu değiştirmek işe yaramaz)?</summary>
    public static async Task<bool> DetectInterceptionAsync(CancellationToken cancellationToken) =>
        await MeasureAsync(InterceptionProbe, 53, cancellationToken).ConfigureAwait(false) is not null;

    /// <summary>Windows DNS çözümleyici önbelleğini temizler; başarılıysa <c>true</c>.</summary>
    public static bool FlushResolverCache() => DnsFlushResolverCache();

    /// <summary>One standard query with recursion desired, for the A record of QueryName.</summary>
    private static byte[] BuildQuery(ushort id)
    {
        var packet = new List<byte>(32);
        packet.AddRange([(byte)(id >> 8), (byte)id, 0x01, 0x00, 0, 1, 0, 0, 0, 0, 0, 0]);
        foreach (string label in QueryName.Split('.'))
        {
            packet.Add((byte)label.Length);
            packet.AddRange(System.Text.Encoding.ASCII.GetBytes(label));
        }

        packet.AddRange([0, 0, 1, 0, 1]);   // kök etiket, QTYPE A, QCLASS IN
        return packet.ToArray();
    }

    /// <summary>A response (QR bit set) carrying the query's id.</summary>
    private static bool IsAnswerTo(byte[] reply, ushort id) =>
        reply.Length >= 12 && BinaryPrimitives.ReadUInt16BigEndian(reply) == id && (reply[2] & 0x80) != 0;
}
