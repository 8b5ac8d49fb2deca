namespace RC.Shared.Protocol;

/// <summary>Host → client: asks how much of a partial transfer can be resumed.</summary>
public record FileTransferResumeQuery(
    string TransferId,
    string ResumeKey,
    string FileName,
    long TotalBytes,
    string Sha256,
    int ChunkSize,
    string? DestinationDirectory = null);

/// <summary>Client → host: how much of a partial transfer the client can resume safely.</summary>
public record FileTransferResumeState(
    string? TransferId,
    string ResumeKey,
    long BytesAvailable,
    int NextChunkIndex,
    string? PrefixSha256);
