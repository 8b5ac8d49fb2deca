/*
 * Tests chunk compression, opening a file to send, resolving an upload folder, and resumable
 * uploads, all inside a temporary folder. The resume tests stage a .part file under the key that
 * ResumableStaging.DeriveKey gives for a fixed 40-byte payload in 4-byte chunks. They offer that
 * file through ResumeOffers and then claim it with a header. The claim succeeds only when it names
 * the offer's transfer and its next chunk.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using RC.Shared.Protocol;

namespace RC.Shared.Tests;

public sealed class FileTransferTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own folder, and Dispose
    /// deletes it recursively.
    /// </summary>
    private readonly string _directory = Directory.CreateTempSubdirectory("rc-shared-").FullName;

    public void Dispose() => Directory.Delete(_directory, recursive: true);

    private string Write(string name, byte[] data)
    {
        var path = Path.Combine(_directory, name);
        File.WriteAllBytes(path, data);
        return path;
    }

    [Fact]
    public void CompressibleChunkIsCompressedAndDecodes()
    {
        var data = new byte[10_000];
        // A zero-filled buffer compresses well, so the chunk is marked compressed and is smaller.
        // Decode returns the original bytes only under a header that allows compression.
        var chunk = FileChunkCompression.Encode("t", 3, data, enabled: true);

        Assert.True(chunk.IsCompressed);
        Assert.True(chunk.Data.Length < data.Length);
        Assert.Equal(data, FileChunkCompression.Decode(new FileTransferHeader("t", "f", 10_000, 1, ChunkCompression: true), chunk));
    }

    [Fact]
    public void ChunkIsSentRawWhenCompressionDoesNotMakeItSmaller()
    {
        // Random bytes don't shrink, so Encode returns the same array instance raw, not a copy.
        var data = RandomNumberGenerator.GetBytes(10_000);

        var chunk = FileChunkCompression.Encode("t", 3, data, enabled: true);

        Assert.False(chunk.IsCompressed);
        Assert.Same(data, chunk.Data);
    }

    [Fact]
    public void DecodeRefusesUnallowedConflictingOrOversizedCompression()
    {
        var compressed = FileChunkCompression.Encode("t", 0, new byte[10_000], enabled: true);
        var allowed = new FileTransferHeader("t", "f", 10_000, 1, ChunkCompression: true);

        // A compressed chunk is refused when its header has ChunkCompression turned off.
        Assert.Throws<InvalidDataException>(() => FileChunkCompression.Decode(allowed with { ChunkCompression = false }, compressed));
        // A header flagged IsCompressed with a chunk that is not flagged compressed is refused as
        // conflicting.
        Assert.Throws<InvalidDataException>(() =>
            FileChunkCompression.Decode(allowed with { IsCompressed = true }, new FileTransferChunk("t", 0, [1])));

        // Builds a zlib stream by hand that inflates to one byte more than MaximumChunkBytes.
        // Decode must refuse it even though the compressed form is tiny.
        using var output = new MemoryStream();
        // The inner using closes the ZLibStream before output.ToArray() runs, which writes out the
        // final compressed block; without it the data would be cut short.
        using (var deflate = new ZLibStream(output, CompressionLevel.Fastest))
            deflate.Write(new byte[FileChunkCompression.MaximumChunkBytes + 1]);
        Assert.Throws<InvalidDataException>(() =>
            FileChunkCompression.Decode(allowed, new FileTransferChunk("t", 0, output.ToArray(), true)));
    }

    [Fact]
    public async Task OpenAsyncReturnsTheFileWithinTheLimit()
    {
        var path = Write("send.bin", [1, 2, 3]);

        // The limit equals the file length of 3, so a file exactly at the limit is accepted.
        await using var stream = await FileTransferSource.OpenAsync(path, 3, CancellationToken.None);

        Assert.Equal(3, stream.Length);
        Assert.Equal(1, stream.ReadByte());
    }

    [Theory]
    [InlineData(4, 3)]
    [InlineData(0, 0)]
    public async Task OpenAsyncRefusesAFilePastTheLimitAndAnyFileUnderALimitOfZero(int length, long limit)
    {
        // (4, 3) is one byte over the limit; (0, 0) shows that a limit of zero refuses even an
        // empty file.
        var path = Write("send.bin", new byte[length]);

        await Assert.ThrowsAsync<InvalidDataException>(() => FileTransferSource.OpenAsync(path, limit, CancellationToken.None));
    }

    [Fact]
    public async Task LockedFileIsNotSnapshottedOffWindows()
    {
        var path = Write("locked.bin", [1]);
        // FileShare.None makes OpenAsync's own open of the file fail, and the test expects that
        // IOException to surface.
        using var holder = new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None);

        await Assert.ThrowsAsync<IOException>(() => FileTransferSource.OpenAsync(path, 10, CancellationToken.None));
    }

    [Fact]
    public void UploadDestinationResolvesTheRequestOrTheDefault()
    {
        // "sub/.." normalizes back to the folder, a null request falls back to the default
        // resolved against the current directory, and backslash separators are accepted.
        Assert.Equal(_directory, FileUploadDestination.Resolve(_directory + "/sub/..", "/unused"));
        Assert.Equal(Path.GetFullPath("relative"), FileUploadDestination.Resolve(null, "relative"));
        Assert.Equal(_directory, FileUploadDestination.Resolve(_directory.Replace('/', '\\'), "/unused"));
    }

    [Theory]
    [InlineData("relative/folder")]
    [InlineData("  ")]
    [InlineData("/tmp/a\u0001b")]
    public void UploadDestinationRefusesRelativeBlankOrControlCharacters(string requested)
    {
        Assert.Throws<InvalidDataException>(() => FileUploadDestination.Resolve(requested, _directory));
    }

    [Fact]
    public void UploadDestinationRefusesAMissingFolder()
    {
        Assert.Throws<DirectoryNotFoundException>(() =>
            FileUploadDestination.Resolve(Path.Combine(_directory, "gone"), _directory));
    }

    /// <summary>
    /// Whole is bytes 1 to 40, exactly 10 chunks of 4. Sha is lowercase hex, so TryRecover also
    /// writes the prefix hash in lowercase.
    /// </summary>
    private const int ChunkSize = 4;
    private static byte[] Bytes(int count) => Enumerable.Range(1, count).Select(i => (byte)i).ToArray();
    private static readonly byte[] Whole = Bytes(40);
    private static readonly string Sha = Convert.ToHexStringLower(SHA256.HashData(Whole));

    /// <summary>
    /// The key is derived from the same hash, size, chunk size and name, so it passes TryRecover's
    /// key comparison.
    /// </summary>
    private FileTransferResumeQuery Query(string name, string transferId = "transfer-1") =>
        new(transferId, ResumableStaging.DeriveKey(Sha, Whole.Length, ChunkSize, name), name, Whole.Length, Sha, ChunkSize);

    private FileTransferResumeQuery Staged(string name, int partialBytes)
    {
        var query = Query(name);
        Write(query.ResumeKey + ".part", Bytes(partialBytes));
        return query;
    }

    private static FileTransferHeader Resume(FileTransferResumeQuery query, int startChunk, string? transferId = null) =>
        new(transferId ?? query.TransferId, query.FileName, query.TotalBytes, 10, query.Sha256,
            ResumeKey: query.ResumeKey, StartChunkIndex: startChunk);

    [Fact]
    public void InterruptedUploadIsOfferedAndClaimedAtItsNextChunk()
    {
        using var offers = new ResumeOffers();
        var query = Staged("report.pdf", 10);

        // With 10 bytes staged, TryRecover keeps min(10, 40) / 4 * 4 = 8 bytes: two whole chunks,
        // so the next index is 2.
        var state = offers.Offer(query, _directory, ChunkSize);

        Assert.Equal((8L, 2), (state.BytesAvailable, state.NextChunkIndex));
        Assert.Equal(Convert.ToHexStringLower(SHA256.HashData(Whole[..8])), state.PrefixSha256);
        // Hashing the prefix leaves the stream positioned at byte 8, so writing Whole[8..]
        // completes the file.
        using var recovered = offers.Claim(Resume(query, 2));
        Assert.NotNull(recovered);
        recovered.Stream.Write(Whole[8..]);
        // Disposing here releases the FileShare.None handle before ReadAllBytes; the later using
        // disposal is a repeat.
        recovered.Dispose();
        Assert.Equal(Whole, File.ReadAllBytes(Path.Combine(_directory, query.ResumeKey + ".part")));
    }

    [Theory]
    [InlineData(50, 40)]
    [InlineData(3, 0)]
    public void OfferKeepsWholeChunksNeverPastTheTotal(int partialBytes, long offered)
    {
        using var offers = new ResumeOffers();

        var state = offers.Offer(Staged("report.pdf", partialBytes), _directory, ChunkSize);

        Assert.Equal(offered, state.BytesAvailable);
    }

    [Fact]
    public void QueryMustCarryTheKeyDerivedFromItsTransfer()
    {
        using var offers = new ResumeOffers();
        var query = Staged("report.pdf", 10);

        // A changed name, a key beginning "../" and a doubled chunk size each break the match
        // between the query and its key, so Offer throws.
        Assert.Throws<InvalidDataException>(() => offers.Offer(query with { FileName = "other.pdf" }, _directory, ChunkSize));
        Assert.Throws<InvalidDataException>(() => offers.Offer(query with { ResumeKey = "../" + query.ResumeKey[3..] }, _directory, ChunkSize));
        Assert.Throws<InvalidDataException>(() => offers.Offer(query, _directory, ChunkSize * 2));
    }

    [Theory]
    [InlineData(1, null)]
    [InlineData(0, null)]
    [InlineData(2, "transfer-2")]
    public void OnlyAClaimAtTheNextChunkUnderTheSameTransferGetsTheFile(int startChunk, string? transferId)
    {
        using var offers = new ResumeOffers();
        var query = Staged("report.pdf", 10);
        offers.Offer(query, _directory, ChunkSize);

        // Claims at chunk 1 or 0, or under another transfer id, return null. The next line shows
        // that a refused claim also drops the offer.
        Assert.Null(offers.Claim(Resume(query, startChunk, transferId)));
        Assert.Null(offers.Claim(Resume(query, 2)));
        // The refused claim closed the held file.
        File.OpenWrite(Path.Combine(_directory, query.ResumeKey + ".part")).Dispose();
    }

    [Fact]
    public void AtMostEightOffersAreHeld()
    {
        using var offers = new ResumeOffers();
        for (var i = 0; i < ResumeOffers.Maximum; i++)
            Assert.Equal(8, offers.Offer(Staged($"file{i}", 10), _directory, ChunkSize).BytesAvailable);

        // The ninth offer gets 0 bytes available instead of an exception, and the count stays at
        // Maximum.
        Assert.Equal(0, offers.Offer(Staged("one-more", 10), _directory, ChunkSize).BytesAvailable);
        Assert.Equal(ResumeOffers.Maximum, offers.Count);
    }

    [Fact]
    public void OfferExpiresAfterSixtySecondsAndDisposeRefusesMore()
    {
        var offers = new ResumeOffers();
        var query = Staged("report.pdf", 10);
        offers.Offer(query, _directory, ChunkSize);

        // Expire takes the time as an argument: the offer remains at 50 s, is gone at 60 s, and a
        // claim for it then returns null.
        offers.Expire(DateTime.UtcNow.AddSeconds(50));
        Assert.Equal(1, offers.Count);
        offers.Expire(DateTime.UtcNow.AddSeconds(60));
        Assert.Equal(0, offers.Count);
        Assert.Null(offers.Claim(Resume(query, 2)));

        offers.Dispose();
        // After Dispose, Offer still returns a state, but with nothing available.
        Assert.Equal(0, offers.Offer(query, _directory, ChunkSize).BytesAvailable);
    }
}
