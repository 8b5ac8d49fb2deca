namespace RC.Shared.Protocol;

/// <summary>
/// Chunk record where IsCompressed defaults to false and Data compares by reference, not by
/// contents.
/// </summary>
public record FileTransferChunk(string TransferId, int ChunkIndex, byte[] Data, bool IsCompressed = false);
