/*
 * Compresses file transfer chunks with zlib only when that makes them smaller, and decompresses
 * them on receipt. A 150 KiB limit applies to the wire payload and to the inflated data. Encode
 * and Decode agree through the chunk's IsCompressed flag and the header's ChunkCompression flag.
 */
using System.IO.Compression;

namespace RC.Shared.Protocol;

public static class FileChunkCompression
{
    public const int MaximumChunkBytes = 150 * 1024;

    public static FileTransferChunk Encode(string transferId, int index, byte[] data, bool enabled)
    {
        if (data.Length > MaximumChunkBytes) throw new InvalidDataException("File chunk exceeds its size limit.");
        if (!enabled || data.Length == 0)
            return new FileTransferChunk(transferId, index, data, false);

        using var output = new MemoryStream();
        // The inner using block disposes the ZLibStream before output.Length is read, so the final
        // compressed block has been flushed into output.
        using (var deflate = new ZLibStream(output, CompressionLevel.Fastest, leaveOpen: true))
            deflate.Write(data);

        // Compressed bytes are sent only if strictly smaller. For example, a 1000-byte chunk that
        // deflates to 1010 bytes goes out raw with IsCompressed false.
        return output.Length < data.Length
            ? new FileTransferChunk(transferId, index, output.ToArray(), true)
            : new FileTransferChunk(transferId, index, data, false);
    }

    public static byte[] Decode(FileTransferHeader header, FileTransferChunk chunk)
    {
        if (header.IsCompressed && header.ChunkCompression)
            throw new InvalidDataException("Conflicting file compression modes.");

        if (chunk.Data == null || chunk.Data.Length > MaximumChunkBytes)
            throw new InvalidDataException("File chunk exceeds its size limit.");

        if (!chunk.IsCompressed)
            return chunk.Data;

        // A compressed chunk is accepted only when the header chose per-chunk compression and not
        // whole-file compression.
        if (!header.ChunkCompression || header.IsCompressed || chunk.Data.Length == 0)
            throw new InvalidDataException("Unexpected compressed file chunk.");

        using var input = new MemoryStream(chunk.Data, writable: false);
        using var inflate = new ZLibStream(input, CompressionMode.Decompress);
        var limited = new byte[MaximumChunkBytes];
        var total = 0;
        while (total < limited.Length)
        {
            var read = inflate.Read(limited, total, limited.Length - total);
            if (read == 0) break;
            total += read;
        }

        // Once the 150 KiB buffer is full, any further byte means the payload inflates past the
        // limit, so the chunk is rejected rather than silently truncated.
        if (inflate.ReadByte() != -1)
            throw new InvalidDataException("Decompressed file chunk exceeds its size limit.");
        if (total == 0) throw new InvalidDataException("Compressed file chunk is empty.");
        return limited.AsSpan(0, total).ToArray();
    }
}
