namespace RC.Shared.Protocol;

/// <summary>Represents a file or subdirectory within a browsed folder.</summary>
public record FileBrowseEntry(string Name, bool IsDirectory, long Size, DateTime LastModified);

/// <summary>Agent &#8594; Viewer: result of browsing a directory, with its entries.</summary>
public record FileBrowseResponseMessage(
    string RequestId,
    string Path,
    bool Success,
    string? Error,
    List<FileBrowseEntry> Entries);

/// <summary>Viewer &#8594; Agent: request the list of available drive letters.</summary>
public record FileDriveListRequestMessage(string RequestId);

/// <summary>Agent &#8594; Viewer: list of drive roots present on the agent machine.</summary>
public record FileDriveListResponseMessage(string RequestId, List<string> Drives);
