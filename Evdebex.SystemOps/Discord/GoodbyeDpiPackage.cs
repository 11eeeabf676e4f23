/*
 * Pins one release archive of a deep-packet-inspection bypass tool by URL, size and SHA-256, and
 * installs seven of its files plus a generated Discord domain list into a versioned machine-wide
 * folder. DownloadAsync fetches the archive into the user data root. EnsureInstalled then
 * re-verifies that archive and each extracted file before writing it. IsDownloaded and IsInstalled
 * re-read and re-hash the files on disk on every call. EnsureInstalled uses IsInstalled both as a
 * shortcut at the start and as a final check. Every folder level on the install path gets its
 * owner and access list set by SecureDirectory, and a directory link found in place of a folder is
 * removed first.
 */
using System.Security.Cryptography;
using Evdebex.Core;
using Evdebex.Core.Changes;

namespace Evdebex.SystemOps.Discord;

/// <summary>GoodbyeDPI paketi: sabitlenmiş değerler, indirme ve SHA-256 doğrulamalı kurulum.</summary>
public static class GoodbyeDpiPackage
{
    /// <summary>GoodbyeDPI-Turkey sürümü.</summary>
    public const string Version = "0.2.3rc3-turkey";
    /// <summary>Paketi üreten açık kaynak proje. Sadece altyapı projesi bağlantısı; iletişim sunucusu değildir.</summary>
    public const string SourceProject = "packages.example/GoodbyeDPI-Turkey";
    /// <summary>İndirme adresi. Sadece bu proje üzerinden bilinçli indirme anında bağlantı; iletişim sunucusu değildir.</summary>
    public const string DownloadUrl =
        "https://packages.example/GoodbyeDPI-Turkey/releases/download/release-0.2.3rc3-turkey/goodbyedpi-0.2.3rc3-turkey.zip";
    /// <summary>Paket dosyasının baytlar olarak boyutu.</summary>
    public const long ZipSize = 308802;
    /// <summary>Küçük harfli onaltılık SHA-256 özeti.</summary>
    public const string ZipSha256 = "b1f93b2e9434d93c5321275c4a3d0a87f3b822c552eceabdbeb1610c879e1863";

    /// <summary>Discord alan adı listesi dosyasının adı.</summary>
    public const string DiscordListFile = "discord-domains.txt";
    /// <summary>Discord'un kullandığı alan adları.</summary>
    public static IReadOnlyList<string> DiscordDomains { get; } =
    [
        "discord.com", "discord.gg", "discord.media", "discord.co", "discord.dev",
        "discord.new", "discord.gift", "discordapp.com", "discordapp.net", "discordcdn.com",
        "discordstatus.com", "dis.gd"
    ];

    /// <summary>Discord listesinin dosyaya yazılacak baytları: ASCII, CRLF.</summary>
    public static byte[] DiscordListContent =>
        System.Text.Encoding.ASCII.GetBytes(string.Join("\r\n", DiscordDomains) + "\r\n");

    /// <summary>Paketten kurulacak dosyalar, boyut ve SHA-256 özetleriyle.</summary>
    public static IReadOnlyList<PackageEntry> Entries { get; } =
    [
        new("x86_64/goodbyedpi.exe", 101888, "8d412b094bb9c137ff25ba9a794d1122ecc84bb776debff6c249723a13cc31cd"),
        new("x86_64/WinDivert.dll", 47104, "6110bfa44667405179c3e15e12af1b62037e447ed59b054b19042032995e6c7e"),
        new("x86_64/WinDivert64.sys", 92120, "e69b5ba3f0cd6cfb2983e442636e7f0b342b61b15264b0328317d4559c82cf50"),
        new("licenses/LICENSE-goodbyedpi.txt", 11558, "e03ba41d7fab20700769fe4118bab50d800cb74f990353a05d2f5fff1c228363"),
        new("licenses/LICENSE-windivert.txt", 40941, "e5453b2e71e4c4dcdb89a2539655add3a63202521cf3012b768e8bfeda199312"),
        new("licenses/LICENSE-getline.txt", 1517, "ec5f8e03fccb3842cc62ad79ea5f6f6058988e2721a3e6566e8fb72786d485c4"),
        new("licenses/LICENSE-uthash.txt", 1141, "d3c6556e48104c31e3e0c62238c749c2a09ca79ee87da50b9cd29c6c9027d57d")
    ];

    /// <summary>Tüm makinede EVDEBEX programa ait paylaşılan kök; kullanıcı veri köküyle karışmaz.</summary>
    public static string MachineRoot { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "EVDEBEX");

    /// <summary>Kurulu paket sürümüyle bu sürüme özel klasör altında.</summary>
    public static string InstallDirectory { get; } = Path.Combine(
        MachineRoot, "goodbyedpi", Version);
    /// <summary>Kurulu yazılımın ana dosyası.</summary>
    public static string ExecutablePath { get; } = Path.Combine(InstallDirectory, "goodbyedpi.exe");
    /// <summary>Kurulu Discord alan adı listesinin yolu.</summary>
    public static string DiscordListPath { get; } = Path.Combine(InstallDirectory, DiscordListFile);
    /// <summary>Resmi yerden indirilmiş paket dosyasının bulunduğu yol.</summary>
    public static string DownloadPath { get; } = Path.Combine(
        EvdebexPaths.DataRoot, "packages", $"goodbyedpi-{Version}.zip");

    /// <summary>
    /// Paket dosyası beklenen boyutta ve özette mi? Bulunmaması normaldir (henüz indirilmedi).
    /// </summary>
    public static bool IsDownloaded()
    {
        // Any read failure, including the file disappearing between the existence check and the
        // read, counts as not downloaded rather than an error. Because && short-circuits, a
        // missing or wrong-sized file is never read or hashed.
        try
        {
            var zip = new FileInfo(DownloadPath);
            return zip.Exists && zip.Length == ZipSize && HashMatches(File.ReadAllBytes(DownloadPath), ZipSha256);
        }
        catch (IOException) { return false; }
        catch (UnauthorizedAccessException) { return false; }
    }

    /// <summary>
    /// Sabit, resmi ve sürümlü indirme adresinden indirir; bytes da SHA-256 sabitiyle
    /// doğrulanır, geçici dosyada biter ve <c>File.Move</c> ile kesintisiz değiştirilir.
    /// Doğrulanmayan veri asla kullanılmaz.
    /// </summary>
    public static async System.Threading.Tasks.Task DownloadAsync(
        System.Net.Http.HttpClient http, System.Threading.CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(http);
        // ResponseHeadersRead returns as soon as the headers arrive, so a wrong declared length is
        // rejected before any of the body is read.
        using var response = await http.GetAsync(new Uri(DownloadUrl),
            System.Net.Http.HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        // A response without a Content-Length header skips this check; the read loop below still
        // caps the body size.
        if (response.Content.Headers.ContentLength is { } length && length != ZipSize)
        {
            throw new ChangeException($"İndirilen paketin boyutu beklenenden farklı ({length} bayt). Paket kullanılmadı.");
        }

        var buffer = new MemoryStream();
        await using (var stream = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false))
        {
            // The body is copied in 81920-byte chunks and the copy stops as soon as the buffer
            // grows past ZipSize. A server sending more than 308802 bytes is therefore cut off
            // after at most one chunk beyond the limit.
            var chunk = new byte[81920];
            int read;
            while ((read = await stream.ReadAsync(chunk, ct).ConfigureAwait(false)) > 0)
            {
                buffer.Write(chunk, 0, read);
                if (buffer.Length > ZipSize)
                {
                    throw new ChangeException("İndirilen paket beklenenden büyük. Paket kullanılmadı.");
                }
            }
        }

        // The length is tested again here because a body shorter than ZipSize passes the loop's
        // upper-bound check.
        var bytes = buffer.ToArray();
        if (bytes.Length != ZipSize || !HashMatches(bytes, ZipSha256))
        {
            throw new ChangeException("İndirilen paketin SHA-256 özeti doğrulanamadı. Paket kullanılmadı.");
        }

        Directory.CreateDirectory(Path.GetDirectoryName(DownloadPath)!);
        // Writing to a .tmp sibling and then moving it over DownloadPath means the final path only
        // ever receives bytes that already passed the hash check. An interrupted write leaves just
        // the temp file, which the next download truncates and rewrites.
        var temp = DownloadPath + ".tmp";
        await File.WriteAllBytesAsync(temp, bytes, ct).ConfigureAwait(false);
        File.Move(temp, DownloadPath, overwrite: true);
    }

    /// <summary>
    /// Kurulu paketin her dosyası beklenen özet ve boyutta mı? Okunamayan dosya "kurulu
    /// değil" sayılır.
    /// </summary>
    public static bool IsInstalled()
    {
        try
        {
            // Each entry must exist, have its exact size, hash correctly and not be a reparse
            // point. A link that points at a matching file elsewhere is still rejected.
            foreach (var entry in Entries)
            {
                var path = Path.Combine(InstallDirectory, entry.InstalledPath);
                var file = new FileInfo(path);
                if (!file.Exists || file.Length != entry.Size
                    || file.Attributes.HasFlag(FileAttributes.ReparsePoint)
                    || !HashMatches(File.ReadAllBytes(path), entry.Sha256))
                {
                    return false;
                }
            }

            // The list is compared byte for byte with DiscordListContent. Any edit, a changed line
            // ending or a missing final CRLF marks the install as incomplete.
            var list = new FileInfo(DiscordListPath);
            return list.Exists && File.ReadAllBytes(DiscordListPath).AsSpan().SequenceEqual(DiscordListContent);
        }
        catch (IOException) { return false; }
        catch (UnauthorizedAccessException) { return false; }
    }

    /// <summary>
    /// Kurulu değilse indirilmiş paketi ve içindeki her dosyayı SHA-256 ile doğrular;
    /// dosyalar sabit boyutla okunur ve CreateNew ile yazılır.
    /// </summary>
    public static void EnsureInstalled()
    {
        // An install that already verifies is left untouched, so repeated calls only read and hash
        // files.
        if (IsInstalled())
        {
            return;
        }

        byte[] zipBytes;
        try
        {
            var zip = new FileInfo(DownloadPath);
            if (!zip.Exists || zip.Length != ZipSize)
            {
                throw new ChangeException("GoodbyeDPI paketi indirilmemiş veya eksik. Önce paketi indirin.");
            }
            zipBytes = File.ReadAllBytes(DownloadPath);
        }
        catch (IOException exception)
        {
            throw new ChangeException("GoodbyeDPI paketi okunamadı: " + exception.Message, exception);
        }

        // The archive is hashed again even if DownloadAsync verified it, because the file on disk
        // may have changed since that download.
        if (!HashMatches(zipBytes, ZipSha256))
        {
            throw new ChangeException("GoodbyeDPI paketinin SHA-256 özeti doğrulanamadı. Kurulum yapılmadı.");
        }

        try
        {
            // Each level from MachineRoot down to the version folder gets its access list set
            // before anything is written beneath it.
            SecureDirectory(MachineRoot);
            SecureDirectory(Path.GetDirectoryName(InstallDirectory)!);
            // An existing version folder is treated as damaged, because IsInstalled failed on it.
            // A link in its place is removed without following it. A real folder is deleted with
            // all its contents, so the CreateNew writes below start from an empty folder.
            if (Directory.Exists(InstallDirectory))
            {
                RemoveLinkIfAny(InstallDirectory);
                if (Directory.Exists(InstallDirectory))
                {
                    Directory.Delete(InstallDirectory, recursive: true);
                }
            }

            SecureDirectory(InstallDirectory);
            using var archive = new System.IO.Compression.ZipArchive(
                new MemoryStream(zipBytes, writable: false), System.IO.Compression.ZipArchiveMode.Read);
            foreach (var entry in Entries)
            {
                // The path inside the archive and the path under InstallDirectory come from
                // separate PackageEntry members, so the layout on disk need not mirror the
                // archive.
                var zipEntry = archive.GetEntry(entry.ZipPath)
                    ?? throw new ChangeException("Pakette dosya yok: " + entry.ZipPath);
                // The declared uncompressed length is checked before the buffer is allocated, so
                // the buffer is exactly entry.Size bytes and an oversized entry is never read.
                if (zipEntry.Length != entry.Size)
                {
                    throw new ChangeException("Paketteki dosyanın boyutu beklenenden farklı: " + entry.ZipPath);
                }

                var bytes = new byte[entry.Size];
                using (var stream = zipEntry.Open())
                {
                    // ReadExactly throws if the stream ends before the buffer is full, so the hash
                    // below always covers exactly the declared number of bytes.
                    stream.ReadExactly(bytes);
                }

                if (!HashMatches(bytes, entry.Sha256))
                {
                    throw new ChangeException("Paketteki dosyanın SHA-256 özeti doğrulanamadı: " + entry.ZipPath);
                }

                var path = Path.Combine(InstallDirectory, entry.InstalledPath);
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                // CreateNew throws IOException if a file already exists at the path, so nothing
                // that appeared after the folder was recreated is overwritten. That exception is
                // turned into a ChangeException below.
                using var output = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None);
                output.Write(bytes);
            }

            using (var output = new FileStream(DiscordListPath, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                output.Write(DiscordListContent);
            }
        }
        catch (UnauthorizedAccessException exception)
        {
            // AccessDenied is set only for permission failures, so callers can tell them apart
            // from a damaged package or a failed file write.
            throw new ChangeException(
                "GoodbyeDPI kurulum klasörü hazırlanamadı: " + exception.Message, exception)
            { AccessDenied = true };
        }
        catch (Exception exception) when (exception is IOException or System.IO.InvalidDataException)
        {
            // Archive format errors and file errors both become ChangeException. Any partly
            // written files stay in place, and the next EnsureInstalled run deletes them because
            // IsInstalled fails.
            throw new ChangeException("GoodbyeDPI kurulamadı: " + exception.Message, exception);
        }

        // A final pass re-reads everything from disk, so a write that did not leave the verified
        // bytes in place is still reported.
        if (!IsInstalled())
        {
            throw new ChangeException("GoodbyeDPI dosyaları kurulduktan sonra doğrulanamadı.");
        }
    }

    /// <summary>Verinin SHA-256 özetini küçük harfli onaltılık olarak beklenen değerle karşılaştırır.</summary>
    public static bool HashMatches(ReadOnlySpan<byte> data, string expectedHex) =>
        Convert.ToHexStringLower(SHA256.HashData(data)) == expectedHex;

    /// <summary>
    /// Dizini oluşturur; sahibi Yöneticiler olur, SYSTEM ve Yöneticiler tam denetim,
    /// Kullanıcılar okuma ve çalıştırma izni alır. Varsa bağlantı noktası önce silinir.
    /// </summary>
    private static void SecureDirectory(string path)
    {
        // A link at the path is removed before CreateDirectory, so the access list below lands on
        // a real folder at this location and not on a link target.
        RemoveLinkIfAny(path);
        var directory = Directory.CreateDirectory(path);
        var administrators = new System.Security.Principal.SecurityIdentifier(
            System.Security.Principal.WellKnownSidType.BuiltinAdministratorsSid, null);
        var security = new System.Security.AccessControl.DirectorySecurity();
        security.SetOwner(administrators);
        // Protecting the access list with preserveInheritance false drops every inherited rule, so
        // only the three rules added below apply.
        security.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);
        const System.Security.AccessControl.InheritanceFlags inheritance =
            System.Security.AccessControl.InheritanceFlags.ContainerInherit | System.Security.AccessControl.InheritanceFlags.ObjectInherit;
        const System.Security.AccessControl.PropagationFlags propagation = System.Security.AccessControl.PropagationFlags.None;
        foreach (var sid in new[]
        {
            new System.Security.Principal.SecurityIdentifier(System.Security.Principal.WellKnownSidType.LocalSystemSid, null),
            administrators,
            new System.Security.Principal.SecurityIdentifier(System.Security.Principal.WellKnownSidType.BuiltinUsersSid, null)
        })
        {
            // Administrators and the LocalSystem SID S-1-5-18 receive FullControl, and Users
            // receive ReadAndExecute. Each rule is inherited by subfolders and files, so ordinary
            // users can run the installed files but cannot replace them.
            security.AddAccessRule(new System.Security.AccessControl.FileSystemAccessRule(
                sid,
                sid.Equals(administrators) ? System.Security.AccessControl.FileSystemRights.FullControl :
                    (sid.Value == "S-1-5-18" ? System.Security.AccessControl.FileSystemRights.FullControl
                        : System.Security.AccessControl.FileSystemRights.ReadAndExecute),
                inheritance, propagation, System.Security.AccessControl.AccessControlType.Allow));
        }
        // The owner and the rules are applied together. This throws UnauthorizedAccessException
        // when the process lacks the right to set them, and EnsureInstalled reports that case with
        // AccessDenied.
        directory.SetAccessControl(security);
    }

    private static void RemoveLinkIfAny(string path)
    {
        var directory = new DirectoryInfo(path);
        if (directory.Exists && directory.Attributes.HasFlag(FileAttributes.ReparsePoint))
        {
            // A non-recursive Delete on a reparse point removes only the link itself and leaves
            // the contents of its target in place.
            directory.Delete();
        }
    }
}
