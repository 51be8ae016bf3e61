using System.Buffers.Binary;
using System.Text.Json;
using Optimizador.Core.Serialization;

namespace Optimizador.Core.Ipc;

/// <summary>
/// Un mensaje por trama: 4 bytes de longitud (little-endian) y después el JSON en UTF-8.
/// </summary>
public static class PipeFraming
{
    /// <summary>
    /// Returns null on a clean end of stream before a frame starts; a frame cut short throws
    /// EndOfStreamException.
    /// </summary>
    public static async Task<T?> ReadAsync<T>(Stream stream, CancellationToken cancellationToken)
    {
        var header = new byte[4];
        var read = await stream.ReadAtLeastAsync(header, header.Length, throwOnEndOfStream: false, cancellationToken).ConfigureAwait(false);
        if (read == 0) return default;
        if (read < header.Length) throw new EndOfStreamException("Trama incompleta.");

        var body = new byte[BinaryPrimitives.ReadInt32LittleEndian(header)];
        await stream.ReadExactlyAsync(body, cancellationToken).ConfigureAwait(false);
        return JsonSerializer.Deserialize<T>(body, JsonDefaults.Compact);
    }

    /// <summary>Writes the length and the JSON in a single write, then flushes.</summary>
    public static async Task WriteAsync<T>(Stream stream, T message, CancellationToken cancellationToken)
    {
        var json = JsonSerializer.SerializeToUtf8Bytes(message, JsonDefaults.Compact);
        var frame = new byte[4 + json.Length];
        BinaryPrimitives.WriteInt32LittleEndian(frame, json.Length);
        json.CopyTo(frame, 4);
        await stream.WriteAsync(frame, cancellationToken).ConfigureAwait(false);
        await stream.FlushAsync(cancellationToken).ConfigureAwait(false);
    }
}
