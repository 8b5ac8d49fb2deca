namespace RC.Shared.Protocol;

/// <summary>
/// Applies the shared per-item policy to copied-file clipboard manifests.
/// The actual rejection remains in each platform/runtime session; this helper
/// gives both clients one consistent notification for the first such entry.
/// </summary>
public static class ClipboardFileLimits
{
    public static string? GetWarning(ClipboardFilesAvailableMessage manifest, long maxFileSizeBytes)
    {
        var oversized = manifest.Entries.Where(entry => !entry.IsDirectory && entry.Size > maxFileSizeBytes).ToList();
        if (oversized.Count == 0) return null;

        var first = oversized[0];
        var more = oversized.Count > 1 ? $" (and {oversized.Count - 1} more {(oversized.Count == 2 ? "file" : "files")})" : "";
        var limit = maxFileSizeBytes / 1_048_576d;

        return $"\"{first.RelativePath}\"{more} exceeds the {limit:0.##} MB per-file transfer limit.\n\n" +
               "These oversized files cannot be transferred using copy/paste. Copy smaller files to transfer them.";
    }
}
