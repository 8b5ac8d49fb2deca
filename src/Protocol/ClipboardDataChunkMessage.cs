/*
 * Record that pairs a transfer id and chunk position with a clipboard byte payload.
 */
namespace RC.Shared.Protocol;

public record ClipboardDataChunkMessage(
    string TransferId,
    int ChunkIndex,
    int TotalChunks,
    byte[] Data
);
