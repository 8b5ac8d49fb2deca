/*
 * Record giving a transfer's file name, byte size and chunk count, with the remaining fields
 * optional.
 */
namespace RC.Shared.Protocol;

/// <summary>
/// Omitted optional arguments default to null, false or zero.
/// </summary>
public record FileTransferHeader(
    string TransferId,
    string FileName,
    long TotalBytes,
    int TotalChunks,
    string? Sha256 = null,
    bool IsCompressed = false,
    string? DestinationDirectory = null,
    bool ChunkCompression = false,
    bool Overwrite = false,
    string? ResumeKey = null,
    int StartChunkIndex = 0
);
