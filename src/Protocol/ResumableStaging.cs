using System.Security.Cryptography;
using System.Text;

namespace RC.Shared.Protocol;

/// <summary>
/// Partial uploads held in a staging folder as &lt;key&gt;.part, where the key is derived from the
/// transfer it belongs to.
/// </summary>
public static class ResumableStaging
{
    /// <summary>
    /// The key is the lowercase hex SHA-256 of the transfer's hash, size, chunk size and name, so
    /// it names a file without separators or dots.
    /// </summary>
    public static string DeriveKey(string sha256, long totalBytes, int chunkSize, string fileName)
        => Convert.ToHexStringLower(SHA256.HashData(
            Encoding.UTF8.GetBytes($"{sha256}\n{totalBytes}\n{chunkSize}\n{fileName}")));

    public static bool IsValidKey(string? key)
        => key is { Length: 64 } && key.All(char.IsAsciiHexDigitLower);

    /// <summary>
    /// Cuts the partial file held for the key down to its whole chunks, never past totalBytes,
    /// and keeps it open for the claimer. Null when nothing can be resumed.
    /// </summary>
    public static Recovered? TryRecover(string directory, string resumeKey, string fileName,
        long totalBytes, string sha256, int chunkSize)
    {
        if (chunkSize <= 0 || !string.Equals(DeriveKey(sha256, totalBytes, chunkSize, fileName),
                resumeKey, StringComparison.Ordinal))
            return null;
        var path = Path.Combine(directory, resumeKey + ".part");
        if (!File.Exists(path)) return null;

        var stream = new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None);
        try
        {
            var kept = Math.Min(stream.Length, totalBytes) / chunkSize * chunkSize;
            if (kept <= 0)
            {
                stream.Dispose();
                return null;
            }
            stream.SetLength(kept);
            stream.Position = 0;
            var prefix = Convert.ToHexString(SHA256.HashData(stream));
            // The prefix hash takes the text form of the transfer's own hash.
            if (!sha256.Any(char.IsAsciiLetterUpper)) prefix = prefix.ToLowerInvariant();
            return new Recovered(stream, kept, (int)(kept / chunkSize), prefix);
        }
        catch
        {
            stream.Dispose();
            throw;
        }
    }

    /// <summary>
    /// A recovered partial file, open and positioned after its kept bytes, for the claimer to
    /// write the rest into.
    /// </summary>
    public sealed class Recovered(FileStream stream, long bytesAvailable, int nextChunkIndex,
        string prefixSha256) : IDisposable
    {
        public FileStream Stream { get; } = stream;
        public long BytesAvailable { get; } = bytesAvailable;
        public int NextChunkIndex { get; } = nextChunkIndex;
        public string PrefixSha256 { get; } = prefixSha256;

        public void Dispose() => Stream.Dispose();
    }
}
