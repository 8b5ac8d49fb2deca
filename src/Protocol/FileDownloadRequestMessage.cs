namespace RC.Shared.Protocol;

/// <summary>Viewer &#8594; Agent: request download of a remote file by path.</summary>
public record FileDownloadRequestMessage(
    string RequestId,
    string RemotePath,
    bool SupportsChunkCompression = false,
    bool SupportsResume           = false);
