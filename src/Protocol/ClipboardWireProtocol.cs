using System.Text.Json;

namespace RC.Shared.Protocol;

/// <summary>
/// Transport framing for clipboard data.
///
/// SECURITY/LIMITS: chunks are bounded to 1,366 messages and 64 MiB of decoded
/// JSON before allocation. These limits stop a malformed or oversized control
/// stream from turning a clipboard payload into unbounded peer memory pressure.
///
/// PROTOCOL PROMISES: small/current clipboard envelopes are emitted as exactly
/// one ClipboardData message. Only envelopes larger than 64 KiB are split, and
/// unknown MessageType or malformed bytes must fail closed.
/// </summary>
public static class ClipboardWireProtocol
{
    /// <summary>Maximum JSON bytes per ClipboardDataChunk before base64 growth.</summary>
    public const int ChunkPayloadBytes = 48 * 1024;
    /// <summary>Messages at or below this serialized size are emitted as one ClipboardData envelope.</summary>
    public const int DirectEnvelopeBytes = 64 * 1024;
    /// <summary>Maximum reassembled ClipboardData payload accepted from a peer.</summary>
    public const int MaxReassembledBytes = 64 * 1024 * 1024;

    /// <summary>Serializes one logical clipboard message into one or more wire frames in order.</summary>
    public static IReadOnlyList<byte[]> Encode(ClipboardDataMessage message)
    {
        var direct = SerializeEnvelope(MessageType.ClipboardData, message);
        if (direct.Length <= DirectEnvelopeBytes)
        {
            // One element preserves compatibility with the existing one-frame,
            // one-message representation and with non-chunking endpoints.
            return [direct];
        }

        var json = JsonSerializer.SerializeToUtf8Bytes(message);
        // SECURITY: bounds integer arithmetic and prevents a hostile Files
        // manifest from expanding into more chunks than the receiver accepts.
        if (json.Length > MaxReassembledBytes)
            throw new InvalidDataException("Clipboard payload is too large to transmit.");

        var id = Guid.NewGuid().ToString("N");
        var total = (json.Length + ChunkPayloadBytes - 1) / ChunkPayloadBytes;
        var frames = new byte[total][];

        for (var index = 0; index < total; index++)
        {
            var offset = index * ChunkPayloadBytes;
            var count = Math.Min(ChunkPayloadBytes, json.Length - offset);
            frames[index] = SerializeEnvelope(MessageType.ClipboardDataChunk,
                new ClipboardDataChunkMessage(id, index, total, json.AsSpan(offset, count).ToArray()));
        }
        return frames;
    }

    private static byte[] SerializeEnvelope<T>(MessageType type, T payload) =>
        JsonSerializer.SerializeToUtf8Bytes(DataChannelEnvelope.Wrap(type, payload));
}

/// <summary>
/// Reassembles at most one bounded clipboard transfer. State is reset on
/// protocol violations (chunk-count or size mismatch).
/// </summary>
public sealed class ClipboardChunkAssembler
{
    private readonly object _sync = new();
    private string? _transferId;
    private byte[][]? _chunks;
    private int _received;
    private int _receivedBytes;

    public bool TryAdd(ClipboardDataChunkMessage chunk, out ClipboardDataMessage? message)
    {
        message = null;
        const int maximumChunks = (ClipboardWireProtocol.MaxReassembledBytes + ClipboardWireProtocol.ChunkPayloadBytes - 1) / ClipboardWireProtocol.ChunkPayloadBytes;
        if (string.IsNullOrWhiteSpace(chunk.TransferId) ||
            chunk.TotalChunks <= 0 || chunk.TotalChunks > maximumChunks ||
            chunk.ChunkIndex < 0 || chunk.ChunkIndex >= chunk.TotalChunks ||
            chunk.Data.Length > ClipboardWireProtocol.ChunkPayloadBytes)
            return false;

        byte[]? joined = null;
        lock (_sync)
        {
            if (_transferId != chunk.TransferId)
            {
                _transferId = chunk.TransferId;
                _chunks = new byte[chunk.TotalChunks][];
                _received = 0;
                _receivedBytes = 0;
            }
            else if (_chunks?.Length != chunk.TotalChunks)
            {
                Reset();
                return false;
            }

            if (_chunks[chunk.ChunkIndex] == null)
            {
                if (_receivedBytes + chunk.Data.Length > ClipboardWireProtocol.MaxReassembledBytes)
                {
                    Reset();
                    return false;
                }
                _chunks[chunk.ChunkIndex] = chunk.Data;
                _received++;
                _receivedBytes += chunk.Data.Length;
            }

            // Duplicate final chunks after completion fail safely as a new,
            // partial/invalid transfer instead of re-emitting a clipboard item.
            if (_received == _chunks.Length)
            {
                joined = new byte[_receivedBytes];
                var offset = 0;
                foreach (var part in _chunks)
                {
                    Buffer.BlockCopy(part, 0, joined, offset, part.Length);
                    offset += part.Length;
                }
                Reset();
            }
        }

        if (joined == null) return false;
        try
        {
            message = JsonSerializer.Deserialize<ClipboardDataMessage>(joined);
            return message != null;
        }
        catch (JsonException)
        {
            return false;
        }
    }

    private void Reset()
    {
        _transferId = null;
        _chunks = null;
        _received = 0;
        _receivedBytes = 0;
    }
}
