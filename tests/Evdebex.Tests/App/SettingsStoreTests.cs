/*
 * The settings file: what the app saves is what it loads at the next start, and a file that cannot
 * be read gives the defaults with the problem's text, which the Settings page then reports.
 */
using Evdebex.App.Services;
using Evdebex.Core.Memory;
using Evdebex.Core.Settings;

namespace Evdebex.Tests.App;

/// <summary>
/// Each test makes its own temporary folder and deletes it in finally, so no two runs share a
/// settings file.
/// </summary>
public sealed class SettingsStoreTests
{
    [Fact]
    public void Saved_settings_load_back()
    {
        var dir = Directory.CreateTempSubdirectory("evdebex-settings-");
        try
        {
            // The folder below does not exist yet: the first save makes it.
            var store = new SettingsStore(Path.Combine(dir.FullName, "data", "settings.json"));
            // The values cover several kinds of field: enums, a double, booleans, a UTC DateTime,
            // a string, a flags combination and an int. A round trip that drops or misreads any
            // one of them fails below.
            store.Save(new AppSettings
            {
                Theme = ThemeMode.Light,
                Accent = AccentPreset.Violet,
                Language = AppLanguage.English,
                FontScale = 1.25,
                CloseToTray = true,
                ShowTrayIcon = false,
                LastUpdateCheckUtc = new DateTime(2026, 1, 2, 3, 4, 5, DateTimeKind.Utc),
                LastRunVersion = "1.3.0",
                MemoryAreas = MemoryAreas.ProcessWorkingSets | MemoryAreas.StandbyList,
                MemoryAutoEnabled = true,
                MemoryAutoThreshold = 70,
            });

            // Load returns a pair: the settings and a problem text. The problem text is null when
            // the file was read without trouble.
            var (loaded, problem) = store.Load();

            Assert.Null(problem);
            Assert.Equal(
                (ThemeMode.Light, AccentPreset.Violet, AppLanguage.English, 1.25, true, false),
                (loaded.Theme, loaded.Accent, loaded.Language, loaded.FontScale, loaded.CloseToTray, loaded.ShowTrayIcon));
            Assert.Equal(new DateTime(2026, 1, 2, 3, 4, 5, DateTimeKind.Utc), loaded.LastUpdateCheckUtc);
            Assert.Equal("1.3.0", loaded.LastRunVersion);
            // The flags value has two areas set, so the stored form must load back with both bits
            // and not just one of them.
            Assert.Equal(MemoryAreas.ProcessWorkingSets | MemoryAreas.StandbyList, loaded.MemoryAreas);
            Assert.Equal((true, 70), (loaded.MemoryAutoEnabled, loaded.MemoryAutoThreshold));
        }
        finally
        {
            dir.Delete(recursive: true);
        }
    }

    /// <summary>
    /// There are two cases. With null no file is written at all, and no problem is expected. With
    /// the cut-off JSON a file exists but cannot be parsed, and a problem text is expected.
    /// </summary>
    [Theory]
    [InlineData(null, false)]
    [InlineData("{ \"Theme\": \"Light\", ", true)]
    public void A_missing_or_unreadable_file_gives_the_defaults(string? contents, bool hasProblem)
    {
        var dir = Directory.CreateTempSubdirectory("evdebex-settings-");
        var path = Path.Combine(dir.FullName, "settings.json");
        try
        {
            if (contents is not null) File.WriteAllText(path, contents);

            var (loaded, problem) = new SettingsStore(path).Load();

            // A missing file counts as a first start and not as an error. Only the unreadable file
            // must report a problem.
            Assert.Equal(hasProblem, problem is not null);
            // A freshly built AppSettings gives the default values that both cases must load.
            var defaults = new AppSettings();
            Assert.Equal(
                (defaults.Theme, defaults.Language, defaults.ShowTrayIcon, defaults.MemoryAreas, defaults.MemoryAutoThreshold),
                (loaded.Theme, loaded.Language, loaded.ShowTrayIcon, loaded.MemoryAreas, loaded.MemoryAutoThreshold));
        }
        finally
        {
            dir.Delete(recursive: true);
        }
    }
}
