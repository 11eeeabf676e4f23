/*
 * Defines the update manifest record, the signed envelope that carries it and the exception that
 * carries an UpdateFailure code. Both records share one set of serializer options, so each reads
 * and writes camelCase property names and leaves null members out of its output.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Evdebex.Updates;

public sealed record UpdateManifest
{
    /// <summary>
    /// SignedManifest uses these same options, so a manifest and its envelope follow one naming
    /// rule and one null-handling rule.
    /// </summary>
    internal static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        WriteIndented = false
    };

    public int Format { get; init; } = 1;
    public string Product { get; init; } = UpdateRules.ProductName;
    public string Version { get; init; } = string.Empty;
    public DateTimeOffset Published { get; init; }
    public string SetupUrl { get; init; } = string.Empty;
    public long SetupSize { get; init; }
    public string SetupSha256 { get; init; } = string.Empty;
    public int MinimumWindowsBuild { get; init; } = 17763;
    public IReadOnlyDictionary<string, string> Notes { get; init; } =
        new Dictionary<string, string>();

    public byte[] ToUtf8Json() => JsonSerializer.SerializeToUtf8Bytes(this, Json);

    /// <summary>
    /// Throws JsonException when the input deserializes to null, for example the literal null, so
    /// callers never get a null manifest back.
    /// </summary>
    public static UpdateManifest FromUtf8Json(ReadOnlySpan<byte> json) =>
        JsonSerializer.Deserialize<UpdateManifest>(json, Json)
        ?? throw new JsonException("Boş bildirim.");

    /// <summary>
    /// Falls back from the requested language to "en" and then to whichever note enumerates first.
    /// An empty Notes yields null.
    /// </summary>
    public string NotesFor(string language) =>
        Notes.TryGetValue(language, out var note) ? note
        : Notes.TryGetValue("en", out var english) ? english
        : Notes.Values.FirstOrDefault()!;
}

public sealed record SignedManifest
{
    public string Payload { get; init; } = string.Empty;
    public string Signature { get; init; } = string.Empty;
    public string KeyId { get; init; } = string.Empty;

    public string ToJson() => JsonSerializer.Serialize(this, UpdateManifest.Json);

    /// <summary>
    /// A null result from the JSON literal null becomes a JsonException here as well, matching
    /// FromUtf8Json.
    /// </summary>
    public static SignedManifest FromJson(ReadOnlySpan<byte> json) =>
        JsonSerializer.Deserialize<SignedManifest>(json, UpdateManifest.Json)
        ?? throw new JsonException("Boş imzalı bildirim.");
}

public sealed class UpdateException : Exception
{
    public UpdateException(UpdateFailure failure, string message,
        Exception? inner = null) : base(message, inner)
    {
        Failure = failure;
    }

    public UpdateFailure Failure { get; }
}
