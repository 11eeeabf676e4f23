/*
 * Caches a HardwareInventory as indented JSON at one file path, so a scan need not be repeated
 * every time. Load returns null when the cache is missing, unreadable, malformed or from another
 * schema, which tells the caller to rescan. Save failures are only logged.
 */
using System.Text.Json;

namespace Evdebex.Hardware.Inventory;

/// <summary>
/// Donanım envanterini diske kaydeder/okur — her seferinde yeniden taramak pahalıdır.
/// </summary>
public sealed class InventoryStore
{
    // Enum'lar dizeyle yazılır: sonraki bir sürüm sayı eşlemesini değiştirirse
    // önbellek sessizce bozulmasın.
    private static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
        Converters = { new System.Text.Json.Serialization.JsonStringEnumConverter() },
    };
    private readonly string _path;

    public InventoryStore(string path) => _path = path;

    public HardwareInventory? Load()
    {
        try
        {
            if (!File.Exists(_path))
            {
                return null;
            }
            var loaded = JsonSerializer.Deserialize<HardwareInventory>(File.ReadAllText(_path), Options);
            // A null result, or any SchemaVersion other than 1, is treated as no cache.
            return loaded is { SchemaVersion: 1 } ? loaded : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
            or JsonException or NotSupportedException)
        {
            Evdebex.Core.Diagnostics.AppLog.Warn("Donanım envanteri önbelleği okunamadı; yeniden taranacak.", ex);
            return null; // bozuk önbellek yeniden taramayla onarılır
        }
    }

    public void Save(HardwareInventory inventory)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            // The data is written to a temporary file and then moved over the target. If the write
            // fails, the previous cache file is left untouched.
            var tmp = _path + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(inventory, Options));
            File.Move(tmp, _path, overwrite: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Evdebex.Core.Diagnostics.AppLog.Warn("Donanım envanteri kaydedilemedi.", ex);
        }
    }
}
