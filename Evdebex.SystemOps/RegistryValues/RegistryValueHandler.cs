/*
 * The "registry" change handler. A path names one value as "HIVE\key\path|valueName", with HKCU or
 * HKLM (or their long names) as the hive, read in the 64-bit view. Capture reads the value into a
 * RegistryValueState, Apply writes that state back (a state that does not exist deletes the
 * value), and StatesEqual and Describe work on the same JSON.
 */
using System.Globalization;
using System.Security;
using System.Text.Json;
using Microsoft.Win32;
using Evdebex.Core.Changes;

namespace Evdebex.SystemOps.RegistryValues;

public sealed class RegistryValueHandler : IChangeHandler
{
    public string Kind => ChangeKinds.RegistryValue;

    public string Capture(string path)
    {
        var (hive, key, name) = ParsePath(path);
        try
        {
            using var root = RegistryKey.OpenBaseKey(hive, RegistryView.Registry64);
            using var subKey = root.OpenSubKey(key);
            // Environment variables stay unexpanded, so an expandable string is written back as
            // it was read.
            object? value = subKey?.GetValue(name, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
            if (subKey is null || value is null) return new RegistryValueState { Exists = false }.ToJson();
            return new RegistryValueState
            {
                Exists = true,
                Kind = subKey.GetValueKind(name),
                Data = value switch
                {
                    byte[] bytes => Convert.ToHexString(bytes),
                    string[] parts => string.Join('\0', parts),
                    int number => number.ToString(CultureInfo.InvariantCulture),
                    long number => number.ToString(CultureInfo.InvariantCulture),
                    _ => Convert.ToString(value, CultureInfo.InvariantCulture)
                }
            }.ToJson();
        }
        catch (Exception exception) when (exception is SecurityException or UnauthorizedAccessException or IOException)
        {
            throw Failure("Registry değeri okunamadı: " + path, exception);
        }
    }

    public void Apply(string path, string state)
    {
        var (hive, key, name) = ParsePath(path);
        RegistryValueState desired = Parse(state);
        try
        {
            using var root = RegistryKey.OpenBaseKey(hive, RegistryView.Registry64);
            if (!desired.Exists)
            {
                // A value that should not exist is deleted; a missing key already means that.
                using var existing = root.OpenSubKey(key, writable: true);
                existing?.DeleteValue(name, throwOnMissingValue: false);
                return;
            }

            object data = desired.Kind switch
            {
                RegistryValueKind.DWord => int.Parse(desired.Data ?? "0", CultureInfo.InvariantCulture),
                RegistryValueKind.QWord => long.Parse(desired.Data ?? "0", CultureInfo.InvariantCulture),
                RegistryValueKind.String or RegistryValueKind.ExpandString => desired.Data ?? string.Empty,
                RegistryValueKind.MultiString => (desired.Data ?? string.Empty).Split('\0'),
                _ => Convert.FromHexString(desired.Data ?? string.Empty)
            };
            using var subKey = root.CreateSubKey(key, writable: true);
            subKey.SetValue(name, data, desired.Kind);
        }
        catch (FormatException exception)
        {
            throw new ChangeException("Geçersiz registry durumu.", exception);
        }
        catch (Exception exception) when (exception is SecurityException or UnauthorizedAccessException or IOException)
        {
            throw Failure("Registry değeri yazılamadı: " + path, exception);
        }
    }

    /// <summary>
    /// Two missing values are equal whatever their other members; otherwise the kinds and the data
    /// must match, hex text compared without regard to case.
    /// </summary>
    public bool StatesEqual(string a, string b)
    {
        RegistryValueState left = Parse(a), right = Parse(b);
        if (!left.Exists || !right.Exists) return left.Exists == right.Exists;
        return left.Kind == right.Kind && string.Equals(left.Data, right.Data,
            left.Kind is RegistryValueKind.String or RegistryValueKind.ExpandString or RegistryValueKind.MultiString
                ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase);
    }

    public string Describe(string state)
    {
        RegistryValueState parsed = Parse(state);
        // Only a Turkish UI culture gets Turkish text; every other culture falls back to English.
        bool tr = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "tr";
        if (!parsed.Exists) return tr ? "Değer yok" : "Not set";
        return parsed.Kind switch
        {
            RegistryValueKind.DWord => "DWORD " + parsed.Data,
            RegistryValueKind.QWord => "QWORD " + parsed.Data,
            RegistryValueKind.String or RegistryValueKind.ExpandString => "\"" + parsed.Data + "\"",
            RegistryValueKind.MultiString => string.Join(", ", (parsed.Data ?? string.Empty).Split('\0').Select(p => "\"" + p + "\"")),
            _ => (tr ? "İkili " : "Binary ") + parsed.Data
        };
    }

    /// <summary>
    /// Splits at the last '|': the value name after it is kept as given, and the key part loses
    /// its trailing backslashes.
    /// </summary>
    private static (RegistryHive Hive, string Key, string Name) ParsePath(string path)
    {
        int separator = path?.LastIndexOf('|') ?? -1;
        int rootEnd = separator < 0 ? -1 : path!.IndexOf('\\');
        if (separator < 0 || rootEnd < 0 || rootEnd > separator)
            throw new ChangeException("Geçersiz registry yolu: " + path);
        RegistryHive? hive = path![..rootEnd].ToUpperInvariant() switch
        {
            "HKCU" or "HKEY_CURRENT_USER" => RegistryHive.CurrentUser,
            "HKLM" or "HKEY_LOCAL_MACHINE" => RegistryHive.LocalMachine,
            _ => null
        };
        string key = path[(rootEnd + 1)..separator].TrimEnd('\\');
        if (hive is null || key.Length == 0)
            throw new ChangeException("Geçersiz registry yolu: " + path);
        return (hive.Value, key, path[(separator + 1)..]);
    }

    private static ChangeException Failure(string message, Exception exception) =>
        new(message + " (" + exception.Message + ")", exception)
        {
            AccessDenied = exception is SecurityException or UnauthorizedAccessException
        };

    private static RegistryValueState Parse(string state)
    {
        try { return RegistryValueState.Parse(state); }
        catch (Exception exception) when (exception is JsonException or FormatException)
        {
            throw new ChangeException("Geçersiz registry durumu.", exception);
        }
    }
}
