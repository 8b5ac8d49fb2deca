/*
 * Opens a file for sending after checking its size against a limit. It first opens the file with
 * read sharing. On Windows, if that open fails with the I/O error code the filter matches, it
 * reopens the file with full sharing. It then copies the current contents into a private temporary
 * snapshot and returns that snapshot, which deletes itself on close. Data read after the copy
 * therefore cannot differ from what was measured.
 */
using System.Security.AccessControl;
using System.Security.Principal;

namespace RC.Shared.Protocol;

public static class FileTransferSource
{
    /// <summary>
    /// The caller owns and must dispose the returned stream, which is positioned at 0 and whose
    /// length is within maximumBytes.
    /// </summary>
    public static async Task<FileStream> OpenAsync(string path, long maximumBytes, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        try
        {
            var source = Open(path, FileShare.Read);
            // If the size check throws, the just-opened stream is disposed before rethrowing so
            // its handle does not stay open.
            try { ValidateLength(source.Length, maximumBytes); return source; }
            catch { await source.DisposeAsync(); throw; }
        }
        catch (IOException exception) when (OperatingSystem.IsWindows() && (exception.HResult & 0xffff) == 32)
        {
            var source = Open(path, FileShare.ReadWrite | FileShare.Delete);
            try
            {
                // The length is read once. The loop copies exactly this many bytes and fails if
                // the source ends early, and the later check fails if the length changed during
                // the copy.
                var initialLength = source.Length;
                ValidateLength(initialLength, maximumBytes);
                var snapshotPath = Path.Combine(Path.GetTempPath(), $"selterel-send-{Guid.NewGuid():N}.part");
                using var identity = WindowsIdentity.GetCurrent();
                var security = new FileSecurity();
                // Inheritance is cut off and only the current user gets an allow rule, so
                // permissions inherited from the temp directory do not apply to the copy.
                security.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);
                security.AddAccessRule(new FileSystemAccessRule(
                    identity.User!, FileSystemRights.FullControl, AccessControlType.Allow));
                // CreateNew fails instead of reusing an existing file. DeleteOnClose removes the
                // snapshot when the returned stream is disposed, including on the error path.
                var snapshot = new FileInfo(snapshotPath).Create(FileMode.CreateNew,
                    FileSystemRights.FullControl, FileShare.None, 65536,
                    FileOptions.DeleteOnClose | FileOptions.SequentialScan | FileOptions.Asynchronous,
                    security);
                try
                {
                    var buffer = new byte[65536];
                    var copied = 0L;
                    while (copied < initialLength)
                    {
                        var read = await source.ReadAsync(
                            buffer.AsMemory(0, (int)Math.Min(buffer.Length, initialLength - copied)),
                            cancellationToken);
                        if (read == 0) throw new IOException("Source file changed size while preparing the transfer. Retry the transfer.");
                        await snapshot.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
                        copied += read;
                    }
                    if (source.Length != initialLength)
                        throw new IOException("Source file changed size while preparing the transfer. Retry the transfer.");
                    await snapshot.FlushAsync(cancellationToken);
                    // Rewinds after writing so the caller reads the snapshot from its start.
                    snapshot.Position = 0;
                    return snapshot;
                }
                catch { await snapshot.DisposeAsync(); throw; }
            }
            finally { await source.DisposeAsync(); }
        }
    }

    private static FileStream Open(string path, FileShare share) => new(
        path, FileMode.Open, FileAccess.Read, share, 65536, FileOptions.SequentialScan | FileOptions.Asynchronous);

    private static void ValidateLength(long length, long maximumBytes)
    {
        // A non-positive limit rejects every file, including empty ones.
        if (maximumBytes <= 0 || length > maximumBytes)
            throw new InvalidDataException("File exceeds the configured size limit.");
    }
}
