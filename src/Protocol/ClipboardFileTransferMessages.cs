namespace RC.Shared.Protocol;

/// <summary>A single entry inside a clipboard file manifest.</summary>
public record ClipboardFileEntry(
    string RelativePath,
    bool   IsDirectory,
    long   Size,
    uint   Attributes,
    DateTime LastWriteTimeUtc);

/// <summary>Agent &#8594; Viewer: remote clipboard contains files, manifest included.</summary>
public record ClipboardFilesAvailableMessage(
    string             ManifestId,
    List<ClipboardFileEntry> Entries,
    long               TotalBytes);
