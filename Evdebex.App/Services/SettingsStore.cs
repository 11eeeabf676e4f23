/*
 * Keeps the user's settings as one JSON file, settings.json under the data folder. Load gives the
 * defaults when there is no file yet, and the defaults with the problem's text when the file cannot
 * be read, so a broken file never stops the app from starting. Save writes the whole object.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Evdebex.Core;
using Evdebex.Core.Diagnostics;
using Evdebex.Core.Settings;

namespace Evdebex.App.Services;

/// <summary>Ayarların JSON dosyası.</summary>
public sealed class SettingsStore(string path)
{
    /// <summary>
    /// Enums are written by name, so the file stays readable; computed properties are not written.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
        IgnoreReadOnlyProperties = true,
        Converters = { new JsonStringEnumConverter() },
    };

    /// <summary>Uygulamanın ayar dosyası.</summary>
    public static string DefaultPath => Path.Combine(EvdebexPaths.DataRoot, "settings.json");

    /// <summary>
    /// Okunamayan dosya varsayılanları ve sorunun metnini verir; dosya yoksa sorun yoktur.
    /// </summary>
    public (AppSettings Settings, string? Problem) Load()
    {
        if (!File.Exists(path))
        {
            return (new AppSettings(), null);
        }

        try
        {
            // A file holding only "null" also gives the defaults.
            return (JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(path), Options) ?? new AppSettings(), null);
        }
        catch (Exception e) when (e is JsonException or IOException or UnauthorizedAccessException)
        {
            AppLog.Warn("Ayarlar okunamadı; varsayılanlar kullanılıyor.", e);
            return (new AppSettings(), e.Message);
        }
    }

    public void Save(AppSettings settings)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, JsonSerializer.Serialize(settings, Options));
    }
}
