namespace RC.Shared.Protocol;

/// <summary>
/// Record naming a transfer and one chunk index; equal values compare equal.
/// </summary>
public record FileTransferAck(string TransferId, int ChunkIndex);
