/*
 * Theme, language and accent choices, where each enum's first member is its default.
 */
namespace Evdebex.Core.Settings;

public enum ThemeMode
{
    Dark,
    Light,
}

public enum AppLanguage
{
    Turkish,
    English,
}

public enum AccentPreset
{
    Turquoise,
    Blue,
    Violet,
    Green,
}

/// <summary>
/// The user's settings, saved as JSON by the app. The defaults are what a first run shows.
/// </summary>
public sealed class AppSettings
{
    public ThemeMode Theme { get; set; }

    public AccentPreset Accent { get; set; }

    public AppLanguage Language { get; set; }

    public double FontScale { get; set; } = 1.0;

    public bool AnimationsEnabled { get; set; } = true;

    public bool CloseToTray { get; set; }

    public bool ShowTrayIcon { get; set; } = true;

    /// <summary>Closing to the tray needs the tray icon, or the window could not be brought back.</summary>
    public bool EffectiveCloseToTray => CloseToTray && ShowTrayIcon;

    public bool UpdateAutoCheck { get; set; } = true;

    public DateTime? LastUpdateCheckUtc { get; set; }

    public string? LastRunVersion { get; set; }

    public bool RestorePointForRiskyChanges { get; set; } = true;

    public Memory.MemoryAreas MemoryAreas { get; set; } = Memory.MemoryAreas.ProcessWorkingSets;

    public bool MemoryAutoEnabled { get; set; }

    public int MemoryAutoThreshold { get; set; } = 85;

    public int MemoryAutoCooldownMinutes { get; set; } = 10;

    public bool MemoryAutoNotify { get; set; } = true;
}
