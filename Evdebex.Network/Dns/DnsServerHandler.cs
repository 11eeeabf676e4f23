/*
 * Backs up, applies and restores one adapter's DNS server list for one address family, using the
 * IP Helper DNS settings calls. ParsePath splits a target into adapter GUID and family. Capture
 * reads the list through Read and serializes it. Apply parses and validates the state, then checks
 * the OS build and the adapter's registry key, and only then calls Write. Read and Write both fill
 * a DNS_INTERFACE_SETTINGS structure with version 1 and family flags. Read releases the strings
 * the API allocated, and Write releases its own unmanaged buffer. Every failure reaches the caller
 * as a ChangeException.
 */
using System.ComponentModel;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text.Json;

using Microsoft.Win32;

using Evdebex.Core.Changes;

namespace Evdebex.Network.Dns;

/// <summary>
/// Change-system <see cref="IChangeHandler"/>'i: DNS sunucu listelerini yedekler,
/// uygular ve geri yükler. Hedefler <see cref="DnsTargets"/> biçimindendir
/// (<c>{adapter-guid}|v4</c>, <c>|v6</c>). Durum yalnızca sunucu listesidir.
///
/// <para>
/// Okuma ve yazmadan önce Windows derlemesi ve bağdaştırıcının varlığı
/// doğrulanır; biri sağlanmazsa <see cref="ChangeException"/> atılır.
/// </para>
/// </summary>
public sealed partial class DnsServerHandler : IChangeHandler
{
    /// <summary>
    /// Bu işleyicinin hangi hedef biçimini konuştuğu. Bkz.
    /// <see cref="IChangeHandler.Kind"/>.
    /// </summary>
    public string Kind => "dns";

    // iphlpapi.dll DNS ayar arayüzü: SetInterfaceDnsSettings ve
    // GetInterfaceDnsSettings, Windows 10 sürüm 2004 (derleme 19041) ile
    // eklenmiştir.
    [LibraryImport("iphlpapi.dll")]
    private static unsafe partial uint GetInterfaceDnsSettings(
        Guid interfaceId, DnsInterfaceSettings* settings);

    /// <summary>
    /// Reads the comma-joined server string from NameServer only when the SettingNameServer flag is
    /// set, which Write does.
    /// </summary>
    [LibraryImport("iphlpapi.dll")]
    private static unsafe partial uint SetInterfaceDnsSettings(
        Guid interfaceId, DnsInterfaceSettings* settings);

    /// <summary>
    /// Releases the strings that a successful GetInterfaceDnsSettings call allocated inside the
    /// structure; Read calls it only after that call succeeded.
    /// </summary>
    [LibraryImport("iphlpapi.dll")]
    private static unsafe partial void FreeInterfaceDnsSettings(
        DnsInterfaceSettings* settings);

    /// <summary>
    /// Gereken en eski Windows derlemesi.
    /// </summary>
    public const int MinimumBuild = 19041;

    /// <summary>
    /// Bir listede kabul edilen en çok sunucu.
    /// </summary>
    public const int MaxServers = 4;

    /// <summary>
    /// Okunan yapının <c>Version</c> alanında istenen ve dönen değer.
    /// Bildirim belgesi bunu <c>DNS_INTERFACE_SETTINGS_VERSION1 = 0x0001</c>
    /// olarak verir.
    /// </summary>
    private const uint SettingsVersion1 = 1;

    /// <summary>
    /// <c>Flags</c> içindeki IPv6 bayrağı (0x0001).
    /// </summary>
    private const ulong SettingIpv6 = 0x0001;

    /// <summary>
    /// <c>Flags</c> içindeki ad sunucu listesi bayrağı (0x0002).
    /// </summary>
    private const ulong SettingNameServer = 0x0002;

    /// <summary>
    /// Fail compares the Win32 error code with this value to set ChangeException.AccessDenied.
    /// </summary>
    private const int ErrorAccessDenied = 5;   // winerror.h ERROR_ACCESS_DENIED

    /// <inheritdoc/>
    public string Capture(string path)
    {
        (Guid adapter, DnsFamily family) = ParsePath(path);
        // Capture inherits Read's build and adapter checks, so backing up a missing adapter throws
        // instead of returning an empty list.
        return Read(adapter, family).ToJson();
    }

    /// <inheritdoc/>
    public void Apply(string path, string state)
    {
        (Guid adapter, DnsFamily family) = ParsePath(path);
        // Malformed JSON or an unsupported state format becomes a ChangeException here, before any
        // validation runs.
        DnsServerState desired = ParseState(state);
        // Biçim sınamaları iphlpapi'ye gitmeden, listeyi okuyabilen her Windows'ta
        // da çalışsın diye önce yapılır.
        string? problem = Validate(desired.Servers, family);
        if (problem is not null) throw new ChangeException(problem);

        // The build is checked before the registry because on an older Windows the DNS settings
        // calls cannot be used at all.
        EnsureSupported();
        // A missing Tcpip or Tcpip6 interface key stops the change with a readable message before
        // anything is written.
        EnsureAdapterExists(adapter, family);
        Write(adapter, family, desired.Servers);
    }

    /// <inheritdoc/>
    public bool StatesEqual(string a, string b) =>
        Normalize(ParseState(a).Servers).SequenceEqual(
            Normalize(ParseState(b).Servers), StringComparer.OrdinalIgnoreCase);

    /// <inheritdoc/>
    public string Describe(string state)
    {
        // Parse errors in the stored state surface as ChangeException even when only a description
        // is requested.
        DnsServerState s = ParseState(state);
        // The label language follows the current UI culture: Turkish when the two-letter code is
        // "tr", English otherwise.
        if (s.IsAutomatic)
            return CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "tr"
                ? "Otomatik (DHCP)"
                : "Automatic (DHCP)";
        return string.Join(", ", s.Servers);
    }

    /// <summary>
    /// Bir sunucu listesinin geçerliliğini denetler, geçerliyse <c>null</c>
    /// döndürür; geçersizse gösterime hazır sebebi verir.
    /// </summary>
    public static string? Validate(IReadOnlyList<string> servers, DnsFamily family)
    {
        // A null list throws ArgumentNullException rather than returning a message.
        ArgumentNullException.ThrowIfNull(servers);

        // The count is checked first, so five entries are rejected even when every address is well
        // formed.
        if (servers.Count > MaxServers)
            return $"En fazla {MaxServers} DNS sunucusu girilebilir.";

        foreach (string server in servers)
        {
            if (!IPAddress.TryParse(server, out IPAddress? ip) ||
                (ip.AddressFamily == AddressFamily.InterNetworkV6 && ip.ScopeId != 0) ||
                ip.ToString() != server &&
                (ip.AddressFamily != AddressFamily.InterNetworkV6 || !IsPlainIPv6(server)))
            {
                return "Geçersiz DNS sunucusu adresi: " + server;
            }
            // The list's family decides which address family every entry must have.
            AddressFamily needed = family == DnsFamily.IPv4
                ? AddressFamily.InterNetwork
                : AddressFamily.InterNetworkV6;
            if (ip.AddressFamily != needed)
                return (family == DnsFamily.IPv4
                        ? "IPv4 listesine IPv4 olmayan adres girildi: "
                        : "IPv6 listesine IPv6 olmayan adres girildi: ") +
                       server;
            // Wildcard, broadcast, multicast and other reserved ranges are refused even when they
            // are well formed.
            if (IsUnusable(ip))
                return "Bu adres DNS sunucusu olarak kullanılamaz: " + server;
        }

        // Duplicates are compared in the normalized form that Write sets, ignoring case, after every
        // address has passed the checks above.
        if (Normalize(servers).Distinct(StringComparer.OrdinalIgnoreCase).Count() != servers.Count)
            return "Aynı DNS sunucusu birden fazla kez girildi.";
        return null;
    }

    /// <summary>Arayüzün DNS sunucu listesini döndürür.</summary>
    /// <exception cref="ChangeException">
    /// Sistem çağrısı başarısız oldu. Listenin var olmama durumu hata sayılmaz.
    /// </exception>
    public static unsafe DnsServerState Read(Guid adapter, DnsFamily family)
    {
        // Read repeats Apply's checks because it is public and Capture reaches it directly.
        EnsureSupported();
        EnsureAdapterExists(adapter, family);
        // The structure starts zeroed. The API requires Version to be set, and the IPv6 flag
        // selects the IPv6 list instead of the IPv4 one.
        DnsInterfaceSettings settings = default;
        settings.Version = SettingsVersion1;
        settings.Flags = family == DnsFamily.IPv6 ? SettingIpv6 : 0;

        uint err = GetInterfaceDnsSettings(adapter, &settings);
        // On failure the call allocated nothing, so the exception is thrown before the try that
        // frees the strings.
        if (err != 0) throw Fail("DNS ayarı okunamadı", err);

        try
        {
            // A null NameServer pointer gives an empty string, which Split turns into an empty
            // list.
            string text = settings.NameServer == IntPtr.Zero
                ? string.Empty
                : Marshal.PtrToStringUni(settings.NameServer) ?? string.Empty;
            return new DnsServerState(Split(text));
        }
        finally
        {
            // The API's strings are freed even if copying or splitting throws. The managed copy
            // made above stays valid afterwards.
            FreeInterfaceDnsSettings(&settings);
        }
    }

    /// <summary>
    /// <paramref name="servers"/> listesini arayüzün DNS sunucu olarak yazar.
    /// Liste <c>,</c> ile birleştirilmiş tek dize olarak geçirilir.
    /// </summary>
    private static unsafe void Write(Guid adapter, DnsFamily family,
        IReadOnlyList<string> servers)
    {
        IntPtr buffer = Marshal.StringToHGlobalUni(
            string.Join(",", Normalize(servers)));
        try
        {
            DnsInterfaceSettings settings = default;
            settings.Version = SettingsVersion1;
            // SettingNameServer marks NameServer as the field to change. Without it the call would
            // not take the list.
            settings.Flags = SettingNameServer |
                (family == DnsFamily.IPv6 ? SettingIpv6 : 0);
            settings.NameServer = buffer;

            uint err = SetInterfaceDnsSettings(adapter, &settings);
            if (err != 0) throw Fail("DNS ayarı yazılamadı", err);
        }
        finally
        {
            // The buffer is freed only after SetInterfaceDnsSettings has returned, so the API
            // never sees freed memory.
            Marshal.FreeHGlobal(buffer);
        }
    }

    /// <summary>
    /// <paramref name="adapter"/> için seçili ağ ailesinin TCP/IP arayüz anahtarı
    /// kayıt defterinde var mı?
    /// </summary>
    /// <exception cref="ChangeException">Arayüz yapılandırılmamış.</exception>
    private static void EnsureAdapterExists(Guid adapter, DnsFamily family)
    {
        // Selects the TCP/IP service key for the family; the GUID is formatted with braces ("B")
        // to match the registry's interface key names.
        string service = family == DnsFamily.IPv4 ? "Tcpip" : "Tcpip6";
        string key = @"SYSTEM\CurrentControlSet\Services\" + service +
                     @"\Parameters\Interfaces\" + adapter.ToString("B", CultureInfo.InvariantCulture);
        using RegistryKey? k = Registry.LocalMachine.OpenSubKey(key);
        if (k is null)
        {
            throw new ChangeException(
                $"Ağ bağdaştırıcısı bulunamadı veya {(family == DnsFamily.IPv4 ? "IPv4" : "IPv6")} için yapılandırılmamış: {adapter:B}");
        }
    }

    private static void EnsureSupported()
    {
        // Only the build number is compared, so build 19041 itself passes.
        if (Environment.OSVersion.Version.Build < MinimumBuild)
            throw new ChangeException("DNS ayarı için Windows 10 sürüm 2004 veya üstü gerekir.");
    }

    private static bool IsUnusable(IPAddress ip) =>
        ip.Equals(IPAddress.Any) || ip.Equals(IPAddress.IPv6Any) ||
        ip.Equals(IPAddress.Broadcast) || ip.Equals(IPAddress.None) ||
        (ip.AddressFamily == AddressFamily.InterNetwork
            ? ip.GetAddressBytes()[0] is 0 or >= 224   // 1.0.0.0/8 … 223.255.255.255 dışı
            : ip.IsIPv6Multicast);

    /// <summary>
    /// Noktalı ondalık iskelet olmadan sadece <c>[0-9a-f:]</c> karakterlerinden
    /// oluştuğunu doğrular.
    /// </summary>
    private static bool IsPlainIPv6(string text) =>
        text.Length > 0 && text.All(c => char.IsAsciiHexDigit(c) || c == ':');

    private static string[] Split(string text) =>
        text.Split([',', ' ', ';'],
            StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

    /// <summary>Adresleri kanonik yazımlarına getirir.</summary>
    private static List<string> Normalize(IEnumerable<string> servers) =>
        servers.Select(s => IPAddress.TryParse(s, out IPAddress? ip) ? ip.ToString() : s.Trim())
               .ToList();

    /// <summary>
    /// A path that DnsTargets cannot parse becomes a ChangeException that includes the path text.
    /// </summary>
    private static (Guid Adapter, DnsFamily Family) ParsePath(string path)
    {
        if (!DnsTargets.TryParse(path, out Guid adapter, out DnsFamily family))
            throw new ChangeException("Geçersiz DNS hedefi: " + path);
        return (adapter, family);
    }

    /// <summary>
    /// Only JSON, format and not-supported errors are wrapped. Any other exception from
    /// DnsServerState.Parse passes through unchanged.
    /// </summary>
    private static DnsServerState ParseState(string state)
    {
        try
        {
            return DnsServerState.Parse(state);
        }
        catch (Exception ex) when (ex is JsonException or FormatException or NotSupportedException)
        {
            throw new ChangeException("Geçersiz DNS durumu.", ex);
        }
    }

    /// <summary>
    /// The Win32 code is turned into its system message, for example "DNS ayarı okunamadı: "
    /// followed by that message.
    /// </summary>
    private static ChangeException Fail(string what, uint err) =>
        new(what + ": " + new Win32Exception(unchecked((int)err)).Message)
        {
            AccessDenied = err == ErrorAccessDenied
        };

    /// <summary>
    /// <c>DNS_INTERFACE_SETTINGS</c>. Yalnız <c>Version</c>, <c>Flags</c> ve
    /// <c>NameServer</c> kullanılır.
    /// </summary>
    private struct DnsInterfaceSettings
    {
        /// <summary>
        /// Version is 4 bytes, and the 8-byte Flags field that follows is aligned, so 4 padding
        /// bytes sit between them.
        /// </summary>
        public uint Version;                   // offset 0
        public ulong Flags;                  // offset 8
        public nint Domain;
        /// <summary>
        /// Holds the comma-separated server string. The API allocates it on read, and Write points
        /// it at its own buffer.
        /// </summary>
        public nint NameServer;
        public nint SearchList;
        public uint RegistrationEnabled;
        public uint RegisterAdapterName;
        public uint EnableLlmnr;
        public uint QueryAdapterName;
        public nint ProfileNameServer;
    }
}
