using System.Buffers.Binary;
using System.Text.Json;

namespace QuadeNor.Rmm.Agent;

/// <summary>One JSON message per call across a helper pipe, framed by a four-byte length so each end reads exactly one message.</summary>
public static class BrokerWire
{
    public const int DefaultMaxBytes = 65536;

    public static async Task Write<T>(Stream stream, T value, CancellationToken ct, int maxBytes = DefaultMaxBytes)
    {
        var body = JsonSerializer.SerializeToUtf8Bytes(value);
        if (body.Length > maxBytes) throw new InvalidDataException("Helper message exceeds its size limit.");
        var frame = new byte[4 + body.Length];
        BinaryPrimitives.WriteInt32LittleEndian(frame, body.Length);
        body.CopyTo(frame, 4);
        await stream.WriteAsync(frame, ct);
        await stream.FlushAsync(ct);
    }

    /// <summary>Reads one message; a length outside 1..maxBytes is InvalidDataException, a message cut short EndOfStreamException.</summary>
    public static async Task<T> Read<T>(Stream stream, CancellationToken ct, int maxBytes = DefaultMaxBytes)
    {
        var header = new byte[4];
        await stream.ReadExactlyAsync(header, ct);
        var length = BinaryPrimitives.ReadInt32LittleEndian(header);
        if (length < 1 || length > maxBytes) throw new InvalidDataException("Helper message length is outside its limit.");
        var body = new byte[length];
        await stream.ReadExactlyAsync(body, ct);
        return JsonSerializer.Deserialize<T>(body) ?? throw new InvalidDataException("Empty helper message.");
    }
}
