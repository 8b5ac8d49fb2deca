using System.IO;

namespace RC.Shared.Protocol;

/// <summary>One service's held partial files. Every owner keeps its own, so
/// clearing one can never forget the others.</summary>
public sealed class ResumeOffers : IDisposable
{
    /// <summary>An offer is claimed immediately or never — the sender reconnects
    /// at once. The lifetime only bounds the host keeping one open.</summary>
    public static readonly TimeSpan Lifetime = TimeSpan.FromSeconds(60);
    /// <summary>
    /// Upper bound on offers held at once by this instance. Offer refuses once it is reached, and
    /// expired offers are purged before the check.
    /// </summary>
    public const int Maximum = 8;

    private readonly object gate = new();
    private readonly Dictionary<string, Held> offers = new(StringComparer.Ordinal);
    private bool disposed;

    public int Count { get { lock (gate) return offers.Count; } }

    public FileTransferResumeState Offer(FileTransferResumeQuery query, string directory, int chunkSize)
    {
        Validate(query, chunkSize);
        var refused = new FileTransferResumeState(query.TransferId, query.ResumeKey, 0, 0, null);
        // Cheap refusals first — an unauthenticated client must not be able to do
        // anything except waste a comparison when we are busy or full.
        lock (gate)
        {
            ExpireLocked(DateTime.UtcNow);
            if (disposed || offers.Count >= Maximum || offers.ContainsKey(query.ResumeKey)) return refused;
        }
        // The ONLY durable write reachable before authentication. It is still
        // confined to this session's token.part and cannot be retained (the
        // authentication gate below) or claimed by another session.
        ResumableStaging.Recovered? recovered;
        // This runs outside the lock because it touches the file system. IO and access failures
        // become a plain refusal, not an exception.
        try { recovered = ResumableStaging.TryRecover(directory, query.ResumeKey, query.FileName, query.TotalBytes, query.Sha256, query.ChunkSize); }
        catch (IOException) { return refused; }
        catch (UnauthorizedAccessException) { return refused; }
        if (recovered is null) return refused;

        lock (gate)
        {
            // This check repeats after the unlocked recovery, because a Dispose or another Offer
            // for the same key may have run in between. A recovery that loses is disposed so that
            // its file is not left open.
            if (disposed || offers.Count >= Maximum || !offers.TryAdd(query.ResumeKey, new Held(query.TransferId, recovered, DateTime.UtcNow)))
            {
                recovered.Dispose();
                return refused;
            }
            return new FileTransferResumeState(query.TransferId, query.ResumeKey,
                recovered.BytesAvailable, recovered.NextChunkIndex, recovered.PrefixSha256);
        }
    }

    /// <summary>The connection <b>must authenticate before calling this and
    /// before claiming</b> — an offer belonging to another session is never
    /// touched.</summary>
    public ResumableStaging.Recovered? Claim(FileTransferHeader header)
    {
        if (header.ResumeKey is null) return null;
        lock (gate)
        {
            // The offer is removed whatever the outcome, so each key can be claimed at most once.
            if (!offers.Remove(header.ResumeKey, out var held)) return null;
            // Only a resume that continues exactly at the held next chunk, under the same transfer
            // id, receives the recovered file. A StartChunkIndex of 0 is a fresh upload, so the
            // offer is discarded.
            if (header.StartChunkIndex > 0 && header.StartChunkIndex == held.Recovered.NextChunkIndex
                && string.Equals(header.TransferId, held.TransferId, StringComparison.Ordinal)) return held.Recovered;
            held.Recovered.Dispose();
            return null;
        }
    }

    public void Expire(DateTime nowUtc) { lock (gate) ExpireLocked(nowUtc); }

    private void ExpireLocked(DateTime nowUtc)
    {
        // Keys are copied to an array first because the dictionary cannot be changed while it is
        // being enumerated. An offer exactly Lifetime old counts as expired.
        foreach (var key in offers.Where(pair => nowUtc - pair.Value.MadeUtc >= Lifetime).Select(pair => pair.Key).ToArray())
            if (offers.Remove(key, out var held)) held.Recovered.Dispose();
    }

    public void Dispose()
    {
        lock (gate)
        {
            if (disposed) return;
            disposed = true;
            foreach (var held in offers.Values) held.Recovered.Dispose();
            offers.Clear();
        }
    }

    /// <summary>
    /// Malformed queries throw instead of being refused, so the caller can treat them as protocol
    /// errors.
    /// </summary>
    private static void Validate(FileTransferResumeQuery query, int chunkSize)
    {
        if (string.IsNullOrWhiteSpace(query.TransferId) || query.TransferId.Length > 128)
            throw new InvalidDataException("Invalid resume query.");
        if (query.ChunkSize != chunkSize) throw new InvalidDataException("Unsupported resume chunk size.");
        if (!ResumableStaging.IsValidKey(query.ResumeKey)) throw new InvalidDataException("Invalid resume key.");
        // The key must equal the one derived from the hash, size, chunk size and name. A query
        // therefore cannot name a staging key that belongs to a different transfer.
        if (!string.Equals(ResumableStaging.DeriveKey(query.Sha256, query.TotalBytes, query.ChunkSize, query.FileName),
                query.ResumeKey, StringComparison.Ordinal))
            throw new InvalidDataException("Resume key does not match its transfer.");
    }

    private sealed record Held(string TransferId, ResumableStaging.Recovered Recovered, DateTime MadeUtc);
}
