/*
 * The framing of the helper's pipe. The pipe runs in byte mode, so each message carries its own
 * frame: a four-byte little-endian length, then that many bytes of UTF-8 JSON with enums written
 * as names. A length above MaxMessageBytes, a frame cut short or a body that is not the expected
 * JSON is an InvalidDataException; an end of stream before a frame starts is a clean close.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Evdebex.Security.Agent;

/// <summary>Yardımcı kanalındaki iletilerin çerçevelenmesi ve JSON biçimi.</summary>
public static class AgentProtocol
{
    /// <summary>The largest body a frame may announce; a longer one is refused before it is read.</summary>
    public const int MaxMessageBytes = 1024 * 1024;

    private static readonly JsonSerializerOptions Options = new()
    {
        Converters = { new JsonStringEnumConverter() },
    };

    /// <summary>A fresh, unguessable pipe name for one helper.</summary>
    public static string NewPipeName() =>
        "Evdebex.Agent." + Convert.ToHexString(RandomNumberGenerator.GetBytes(16));

    /// <summary>Writes one message as a single frame and flushes it.</summary>
    public static async Task WriteAsync<T>(Stream stream, T message, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(stream);
        byte[] body = JsonSerializer.SerializeToUtf8Bytes(message, Options);
        if (body.Length > MaxMessageBytes)
        {
            throw new InvalidDataException($"İleti çok büyük ({body.Length} bayt).");
        }
        byte[] frame = new byte[sizeof(int) + body.Length];
        BinaryPrimitives.WriteInt32LittleEndian(frame, body.Length);
        body.CopyTo(frame, sizeof(int));
        await stream.WriteAsync(frame, cancellationToken).ConfigureAwait(false);
        await stream.FlushAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Reads one message; null when the other side closed the stream before a new frame began.
    /// </summary>
    /// <exception cref="InvalidDataException">The frame is too large, cut short or not valid JSON.</exception>
    public static async Task<T?> ReadAsync<T>(Stream stream, CancellationToken cancellationToken)
        where T : class
    {
        ArgumentNullException.ThrowIfNull(stream);
        byte[] header = new byte[sizeof(int)];
        int read = await stream.ReadAtLeastAsync(header, header.Length, throwOnEndOfStream: false,
            cancellationToken).ConfigureAwait(false);
        if (read == 0)
        {
            return null;
        }
        int length = read == header.Length ? BinaryPrimitives.ReadInt32LittleEndian(header) : -1;
        if (length <= 0 || length > MaxMessageBytes)
        {
            throw new InvalidDataException($"Geçersiz ileti uzunluğu ({length}).");
        }
        byte[] body = new byte[length];
        if (await stream.ReadAtLeastAsync(body, length, throwOnEndOfStream: false, cancellationToken)
                .ConfigureAwait(false) != length)
        {
            throw new InvalidDataException("İleti yarıda kesildi.");
        }
        try
        {
            return JsonSerializer.Deserialize<T>(body, Options)
                ?? throw new InvalidDataException("Boş ileti.");
        }
        catch (JsonException exception)
        {
            throw new InvalidDataException("İleti çözümlenemedi: " + exception.Message, exception);
        }
    }
}
