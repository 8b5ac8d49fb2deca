/*
 * Message records that fetch one clipboard manifest entry or invalidate a whole manifest.
 */
namespace RC.Shared.Protocol;

public record ClipboardFilesFetchRequestMessage(
    string RequestId,
    string ManifestId,
    int EntryIndex,
    bool SupportsChunkCompression = false);

public record ClipboardFilesInvalidateMessage(string ManifestId);
