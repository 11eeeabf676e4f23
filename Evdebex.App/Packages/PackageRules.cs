/*
 * Holds the apps page's two rules about packages: which installed ids are protected from
 * removal (drivers, device software, the frameworks other apps need and winget itself), and
 * which search texts may be handed to winget.
 */
namespace Evdebex.Packages;

public static class PackageRules
{
    /// <summary>Longest search text handed to winget.</summary>
    public const int MaxQueryLength = 100;

    /// <summary>
    /// Id prefixes of driver and device software, system frameworks and winget itself, compared
    /// case-insensitively.
    /// </summary>
    private static readonly string[] ProtectedPrefixes =
    [
        "Microsoft.AppInstaller", "MSIX\\Microsoft.DesktopAppInstaller", "MSIX\\Microsoft.WindowsStore",
        "MSIX\\Microsoft.VCLibs", "MSIX\\Microsoft.UI.Xaml", "MSIX\\Microsoft.NET.Native",
        "Microsoft.VCRedist.", "Microsoft.DotNet.", "Microsoft.EdgeWebView2Runtime",
        "MSIX\\NVIDIACorp.", "MSIX\\RealtekSemiconductorCorp.", "MSIX\\AppUp.Intel", "MSIX\\AdvancedMicroDevicesInc",
    ];

    /// <summary>Id parts that mark a driver or firmware package, whatever its vendor.</summary>
    private static readonly string[] ProtectedParts = ["Driver", "Firmware", "Chipset"];

    /// <summary>Sürücü/ürün yazılımı ya da sistem bileşeni mi (toplu kaldırılamaz).</summary>
    public static bool IsProtected(string id) =>
        ProtectedPrefixes.Any(p => id.StartsWith(p, StringComparison.OrdinalIgnoreCase))
        || ProtectedParts.Any(p => id.Contains(p, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Boş olmayan, en çok <see cref="MaxQueryLength"/> karakter, anahtar gibi okunmayan ve
    /// denetim karakteri içermeyen arama metni.
    /// </summary>
    public static bool IsValidQuery(string? text)
    {
        var query = text?.Trim();
        return !string.IsNullOrEmpty(query) && query.Length <= MaxQueryLength
               && query[0] != '-' && !query.Any(char.IsControl);
    }
}
