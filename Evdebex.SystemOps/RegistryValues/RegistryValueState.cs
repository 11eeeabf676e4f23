/*
 * The snapshot of one registry value as the change journal stores it: whether it exists, its
 * kind and its data as text. Numbers are written in decimal, binary data as hex text, and the
 * parts of a multi-string are joined with NUL. The record travels as JSON, with the kind by name.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Win32;

namespace Evdebex.SystemOps.RegistryValues;

public sealed record RegistryValueState
{
    private static readonly JsonSerializerOptions Options = new()
    {
        Converters = { new JsonStringEnumConverter() },
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    public bool Exists { get; init; }
    public RegistryValueKind Kind { get; init; }
    public string? Data { get; init; }

    public static RegistryValueState DWord(int value) =>
        new() { Exists = true, Kind = RegistryValueKind.DWord, Data = value.ToString(System.Globalization.CultureInfo.InvariantCulture) };

    public static RegistryValueState Text(string value) =>
        new() { Exists = true, Kind = RegistryValueKind.String, Data = value };

    /// <summary>
    /// Throws FormatException when the JSON is the literal null; malformed JSON surfaces as
    /// JsonException from the serializer.
    /// </summary>
    public static RegistryValueState Parse(string json) =>
        JsonSerializer.Deserialize<RegistryValueState>(json, Options) ??
        throw new FormatException("Boş registry durumu.");

    public string ToJson() => JsonSerializer.Serialize(this, Options);
}
