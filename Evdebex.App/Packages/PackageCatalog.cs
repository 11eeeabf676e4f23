/*
 * Holds the apps page's fixed catalogue: well-known free apps by their winget ids, each in one
 * category, and the presets that tick a group of them at once. Nothing here queries winget; the
 * page installs these ids directly.
 */
namespace Evdebex.Packages;

/// <summary>Katalogdaki bir uygulama: winget kimliği, görünen ad, kategori.</summary>
public sealed record CatalogApp(string Id, string Name, AppCategory Category);

/// <summary>Hazır paket: "Apps_Preset_" + Key metni ve katalogdaki kimlikler.</summary>
public sealed record CatalogPreset(string Key, IReadOnlyList<string> Ids);

/// <summary>Önerilen uygulamalar ve hazır paketler.</summary>
public static class PackageCatalog
{
    /// <summary>
    /// Every Id here goes straight into WingetCommand.Install, so it must match that class's id
    /// pattern: a letter or digit first, then no spaces. Otherwise the install throws
    /// ArgumentException; "Notepad++.Notepad++" and "Adobe.Acrobat.Reader.64-bit" pass because '+'
    /// and '-' are allowed. The ids are kept unique and grouped by category in display order. None
    /// of them hits PackageRules.IsProtected, but an added id containing "Driver", "Firmware" or
    /// "Chipset" would.
    /// </summary>
    public static IReadOnlyList<CatalogApp> Apps { get; } =
    [
        new("Mozilla.Firefox", "Firefox", AppCategory.BrowserPrivacy),
        new("Brave.Brave", "Brave", AppCategory.BrowserPrivacy),
        new("Google.Chrome", "Google Chrome", AppCategory.BrowserPrivacy),
        new("LibreWolf.LibreWolf", "LibreWolf", AppCategory.BrowserPrivacy),
        new("Bitwarden.Bitwarden", "Bitwarden", AppCategory.BrowserPrivacy),
        new("KeePassXCTeam.KeePassXC", "KeePassXC", AppCategory.BrowserPrivacy),

        new("Discord.Discord", "Discord", AppCategory.Communication),
        new("Telegram.TelegramDesktop", "Telegram", AppCategory.Communication),
        new("OpenWhisperSystems.Signal", "Signal", AppCategory.Communication),
        new("Zoom.Zoom", "Zoom", AppCategory.Communication),
        new("Mozilla.Thunderbird", "Thunderbird", AppCategory.Communication),

        new("VideoLAN.VLC", "VLC", AppCategory.Media),
        new("OBSProject.OBSStudio", "OBS Studio", AppCategory.Media),
        new("Spotify.Spotify", "Spotify", AppCategory.Media),
        new("Audacity.Audacity", "Audacity", AppCategory.Media),
        new("HandBrake.HandBrake", "HandBrake", AppCategory.Media),
        new("KDE.Krita", "Krita", AppCategory.Media),

        new("Valve.Steam", "Steam", AppCategory.Gaming),
        new("EpicGames.EpicGamesLauncher", "Epic Games Launcher", AppCategory.Gaming),
        new("GOG.Galaxy", "GOG Galaxy", AppCategory.Gaming),
        new("Ubisoft.Connect", "Ubisoft Connect", AppCategory.Gaming),
        new("ElectronicArts.EADesktop", "EA app", AppCategory.Gaming),

        new("Microsoft.VisualStudioCode", "Visual Studio Code", AppCategory.Development),
        new("Git.Git", "Git", AppCategory.Development),
        new("Python.Python.3.13", "Python 3.13", AppCategory.Development),
        new("OpenJS.NodeJS.LTS", "Node.js LTS", AppCategory.Development),
        new("Microsoft.WindowsTerminal", "Windows Terminal", AppCategory.Development),
        new("Microsoft.PowerShell", "PowerShell", AppCategory.Development),
        new("Notepad++.Notepad++", "Notepad++", AppCategory.Development),

        new("7zip.7zip", "7-Zip", AppCategory.Utilities),
        new("voidtools.Everything", "Everything", AppCategory.Utilities),
        new("Microsoft.PowerToys", "PowerToys", AppCategory.Utilities),
        new("ShareX.ShareX", "ShareX", AppCategory.Utilities),
        new("WinDirStat.WinDirStat", "WinDirStat", AppCategory.Utilities),
        new("CPUID.CPU-Z", "CPU-Z", AppCategory.Utilities),
        new("CrystalDewWorld.CrystalDiskInfo", "CrystalDiskInfo", AppCategory.Utilities),

        new("TheDocumentFoundation.LibreOffice", "LibreOffice", AppCategory.Office),
        new("ONLYOFFICE.DesktopEditors", "ONLYOFFICE", AppCategory.Office),
        new("SumatraPDF.SumatraPDF", "SumatraPDF", AppCategory.Office),
        new("Adobe.Acrobat.Reader.64-bit", "Adobe Acrobat Reader", AppCategory.Office),
        new("Obsidian.Obsidian", "Obsidian", AppCategory.Office),
    ];

    /// <summary>
    /// Each preset id must be spelled exactly as an Id in Apps for the preset to tick that app. A
    /// preset is not tied to one category. Developer covers the whole Development group. Office
    /// also takes Thunderbird and Zoom from Communication and 7-Zip from Utilities. Gamer adds
    /// Discord and OBS Studio to three of the five Gaming launchers.
    /// </summary>
    public static IReadOnlyList<CatalogPreset> Presets { get; } =
    [
        new("Gamer", ["Valve.Steam", "EpicGames.EpicGamesLauncher", "GOG.Galaxy", "Discord.Discord", "OBSProject.OBSStudio"]),
        new("Developer", ["Microsoft.VisualStudioCode", "Git.Git", "Python.Python.3.13", "OpenJS.NodeJS.LTS", "Microsoft.WindowsTerminal", "Microsoft.PowerShell", "Notepad++.Notepad++"]),
        new("Office", ["TheDocumentFoundation.LibreOffice", "SumatraPDF.SumatraPDF", "Mozilla.Thunderbird", "Zoom.Zoom", "7zip.7zip"]),
    ];
}
