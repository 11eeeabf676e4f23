/*
 * The snapshot of the active power plan as the change journal stores it: the plan's GUID, as JSON.
 */
using System.Text.Json;

namespace Evdebex.SystemOps.Power;

public sealed record PowerSchemeState(Guid Scheme)
{
    /// <summary>
    /// Throws FormatException when the JSON is the literal null; malformed JSON surfaces as
    /// JsonException from the serializer.
    /// </summary>
    public static PowerSchemeState Parse(string json) =>
        JsonSerializer.Deserialize<PowerSchemeState>(json) ??
        throw new FormatException("Boş güç planı durumu.");

    public string ToJson() => JsonSerializer.Serialize(this);
}
