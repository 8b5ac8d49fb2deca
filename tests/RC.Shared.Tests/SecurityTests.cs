/*
 * Tests challenge–response verification, password hashing, log redaction, and update download
 * URLs. It also tests the capability checks of the organization session lease and refusal to
 * migrate storage through a symbolic link. The challenge tests use the SHA-256 of a fixed string
 * as the stored hash. The lease tests start an OrganizationSessionLease whose renewal callback
 * returns the same authorization, then ask which incoming message types it allows.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;
using Microsoft.Extensions.Logging;
using RC.Shared.Protocol;
using RC.Shared.Security;

namespace RC.Shared.Tests;

public class SecurityTests
{
    private static readonly byte[] StoredHash = SHA256.HashData("secret"u8);

    [Fact]
    public void RightPasswordAnswersTheChallengeAndAWrongOneDoesNot()
    {
        var challenge = ChallengeAuth.GenerateChallenge();

        // Only a response computed from the stored hash verifies. A response that isn't Base64
        // gives false instead of throwing.
        Assert.True(ChallengeAuth.VerifyResponse(challenge, ChallengeAuth.ComputeResponse(challenge, StoredHash), StoredHash));
        Assert.False(ChallengeAuth.VerifyResponse(challenge,
            ChallengeAuth.ComputeResponse(challenge, SHA256.HashData("wrong"u8)), StoredHash));
        Assert.False(ChallengeAuth.VerifyResponse(challenge, "not*base64", StoredHash));
    }

    /// <summary>
    /// For a length of 40, the last eight bytes hold a little-endian Unix time secondsAgo in the
    /// past; the first 32 bytes stay zero.
    /// </summary>
    private static string Challenge(int length, long secondsAgo)
    {
        var bytes = new byte[length];
        if (length == 40)
            BinaryPrimitives.WriteInt64LittleEndian(bytes.AsSpan(32), DateTimeOffset.UtcNow.ToUnixTimeSeconds() - secondsAgo);
        return Convert.ToBase64String(bytes);
    }

    /// <summary>
    /// A 40-byte challenge 61 seconds old, a 16-byte challenge and a non-Base64 string all fail,
    /// even with a correctly computed response.
    /// </summary>
    public static TheoryData<string> RefusedChallenges => new()
    {
        Challenge(40, 61),
        Challenge(16, 0),
        "not*base64",
    };

    [Theory]
    [MemberData(nameof(RefusedChallenges))]
    public void StaleMisSizedOrNonBase64ChallengeFails(string challenge)
    {
        Assert.False(ChallengeAuth.VerifyResponse(challenge, ChallengeAuth.ComputeResponse(challenge, StoredHash), StoredHash));
    }

    [Fact]
    public void LegacyChallengePassesWithAWarning()
    {
        // A 32-byte challenge carries no timestamp. It still verifies, but logs exactly one
        // warning naming the legacy form.
        var challenge = Challenge(32, 0);
        var logger = new WarningLog();

        Assert.True(ChallengeAuth.VerifyResponse(challenge, ChallengeAuth.ComputeResponse(challenge, StoredHash), StoredHash, logger));
        Assert.Contains("legacy 32-byte", Assert.Single(logger.Warnings));
    }

    /// <summary>
    /// A minimal logger that keeps only formatted warning messages, so the test can count them.
    /// </summary>
    private sealed class WarningLog : ILogger
    {
        public List<string> Warnings { get; } = [];
        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;
        public bool IsEnabled(LogLevel logLevel) => true;
        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception,
            Func<TState, Exception?, string> formatter)
        {
            if (logLevel == LogLevel.Warning) Warnings.Add(formatter(state, exception));
        }
    }

    [Fact]
    public void SamePasswordVerifiesAndAnotherDoesNot()
    {
        var hash = PasswordHashing.HashPassword("correct horse");

        // The stored hash verifies the same password, and one extra character fails.
        Assert.True(PasswordHashing.VerifyPassword("correct horse", hash));
        Assert.False(PasswordHashing.VerifyPassword("correct horse!", hash));
    }

    [Fact]
    public void RedactHidesTheRestOfMarkedLinesOnly()
    {
        // The input uses CRLF but the expected output joins lines with Environment.NewLine. Text
        // before the marker on the same line is kept.
        var log = "started\r\nuser alice got=hunter2\r\ndone";

        Assert.Equal(string.Join(Environment.NewLine, "started", "user alice [credential redacted]", "done"),
            SecurityLog.Redact(log));
    }

    [Theory]
    [InlineData("Generated random password: x1", "")]
    [InlineData("auth HashHead=ab12", "auth ")]
    [InlineData("hash expected=ab12", "hash ")]
    [InlineData("compare got=secret expected=other", "compare ")]
    public void EachMarkerHidesTheRestOfItsLine(string line, string kept)
    {
        // The marker and everything after it on its line become the redaction text. With two
        // markers, the first one decides, as in the compare case.
        Assert.Equal(kept + "[credential redacted]", SecurityLog.Redact(line));
    }

    [Fact]
    public void UpdateUrlGetsANonceAndDownloadsAreNotCached()
    {
        var first = UpdateDownloads.FreshUrl("https://updates.example/host.msi");
        var second = UpdateDownloads.FreshUrl("https://updates.example/host.msi?channel=beta");

        // FreshUrl appends rc_update with 32 hex digits, joined with & when a query is already
        // there, and a new value on each call.
        Assert.Matches("^https://updates.example/host.msi\\?rc_update=[0-9a-f]{32}$", first);
        Assert.Matches("^https://updates.example/host.msi\\?channel=beta&rc_update=[0-9a-f]{32}$", second);
        Assert.NotEqual(first, UpdateDownloads.FreshUrl("https://updates.example/host.msi"));

        using var client = new HttpClient();
        UpdateDownloads.DisableCaching(client);
        // DisableCaching sets no-cache and no-store on the client's default request headers.
        Assert.True(client.DefaultRequestHeaders.CacheControl is { NoCache: true, NoStore: true });
    }

    [Fact]
    public void UpdateUrlRefusesOtherSchemes()
    {
        // The ftp scheme throws ArgumentException.
        Assert.Throws<ArgumentException>(() => UpdateDownloads.FreshUrl("ftp://updates.example/host.msi"));
    }

    /// <summary>
    /// Organization defaults to 7, lifetime to 10 and attended to false.
    /// </summary>
    private static OrganizationSessionAuthorization Authorization(DeviceCapability capabilities, int organization = 7,
        bool attended = false, int lifetime = 10) =>
        new("session", 1, organization, "device", 1, 1, capabilities, lifetime, Attended: attended);

    private static async Task<OrganizationSessionLease> Started(OrganizationSessionAuthorization authorization)
    {
        var lease = new OrganizationSessionLease(authorization);
        await lease.StartAsync(_ => Task.FromResult(authorization), () => Task.CompletedTask);
        return lease;
    }

    [Fact]
    public async Task LeaseAllowsGrantedMessagesOnlyWhileCurrent()
    {
        var authorization = Authorization(DeviceCapability.RemoteInput);
        using var lease = new OrganizationSessionLease(authorization);
        var audited = new List<DeviceCapability>();
        lease.CapabilityUsed += audited.Add;
        // Before StartAsync the lease is not current and allows no message.
        Assert.False(lease.IsCurrent);
        Assert.False(lease.AllowsIncoming(MessageType.MouseMove));

        await lease.StartAsync(_ => Task.FromResult(authorization), () => Task.CompletedTask);

        Assert.True(lease.IsCurrent);
        Assert.True(lease.AllowsIncoming(MessageType.MouseMove));
        Assert.True(lease.AllowsIncoming(MessageType.KeyEvent));
        Assert.False(lease.Allows(DeviceCapability.ClipboardWrite));
        // After the checks above, CapabilityUsed has reported RemoteInput exactly once.
        Assert.Equal([DeviceCapability.RemoteInput], audited);
        lease.Dispose();
        // After Dispose the lease refuses messages again.
        Assert.False(lease.AllowsIncoming(MessageType.MouseMove));
    }

    [Theory]
    [InlineData(2L, 10)]
    [InlineData(1L, 11)]
    public async Task ChangedAuthorizationOrLifetimeOutside1To10IsRefused(long renewedRevision, int lifetime)
    {
        var authorization = Authorization(DeviceCapability.RemoteInput, lifetime: lifetime);
        using var lease = new OrganizationSessionLease(authorization);

        // A renewal with another revision, or a lifetime of 11, makes StartAsync throw and leaves
        // the lease not current.
        await Assert.ThrowsAsync<InvalidOperationException>(() => lease.StartAsync(
            _ => Task.FromResult(authorization with { AuthorizationRevision = renewedRevision }), () => Task.CompletedTask));
        Assert.False(lease.IsCurrent);
    }

    /// <summary>
    /// Sets the 14 lowest bits; the cases below remove one flag at a time to show it is the one
    /// needed.
    /// </summary>
    private const DeviceCapability All = (DeviceCapability)((1L << 14) - 1);

    /// <summary>
    /// Some types need no capability, ClipboardFilesFetchRequest needs FileDownload, and
    /// AuthChallenge is refused even with every flag.
    /// </summary>
    [Theory]
    [InlineData(MessageType.TextInput, DeviceCapability.RemoteInput, true)]
    [InlineData(MessageType.TextInput, All & ~DeviceCapability.RemoteInput, false)]
    [InlineData(MessageType.ClipboardDataChunk, DeviceCapability.ClipboardWrite, true)]
    [InlineData(MessageType.ClipboardDataChunk, All & ~DeviceCapability.ClipboardWrite, false)]
    [InlineData(MessageType.ClipboardFilesFetchRequest, All, true)]
    [InlineData(MessageType.ClipboardFilesFetchRequest, All & ~DeviceCapability.FileDownload, false)]
    [InlineData(MessageType.FileTransferResumeQuery, DeviceCapability.FileUpload, true)]
    [InlineData(MessageType.FileTransferResumeQuery, All & ~DeviceCapability.FileUpload, false)]
    [InlineData(MessageType.FileDownloadRequest, DeviceCapability.FileDownload, true)]
    [InlineData(MessageType.FileDownloadRequest, All & ~DeviceCapability.FileDownload, false)]
    [InlineData(MessageType.FileTransferResumeState, DeviceCapability.None, true)]
    [InlineData(MessageType.ScreenVideoRequest, DeviceCapability.None, true)]
    [InlineData(MessageType.SessionRecordingNotice, DeviceCapability.None, true)]
    [InlineData(MessageType.AuthChallenge, All, false)]
    public async Task EachMessageTypeNeedsItsCapability(MessageType type, DeviceCapability granted, bool allowed)
    {
        using var lease = await Started(Authorization(granted));

        Assert.Equal(allowed, lease.AllowsIncoming(type));
    }

    [Theory]
    [InlineData(false, true)]
    [InlineData(true, false)]
    public async Task InputLockIsNeverAllowedInAnAttendedSession(bool attended, bool allowed)
    {
        // InputLock passes with RemoteInput only in an unattended session.
        using var lease = await Started(Authorization(DeviceCapability.RemoteInput, attended: attended));

        Assert.Equal(allowed, lease.AllowsIncoming(MessageType.InputLock));
    }

    [Fact]
    public async Task WithoutAnOrganizationOnlyCurrencyCounts()
    {
        // With organization 0 and no capabilities, every check passes once the lease is current,
        // even AuthChallenge, and no capability use is reported.
        using var lease = await Started(Authorization(DeviceCapability.None, organization: 0));
        var audited = 0;
        lease.CapabilityUsed += _ => audited++;

        Assert.True(lease.AllowsIncoming(MessageType.AuthChallenge));
        Assert.True(lease.Allows(DeviceCapability.None));
        Assert.Equal(0, audited);
    }

#pragma warning disable CA1416 // The reparse-point refusal runs before any Windows ACL call.
    [Fact]
    public void MigrationThroughASymbolicLinkIsRefused()
    {
        var root = Directory.CreateTempSubdirectory("rc-shared-").FullName;
        try
        {
            Directory.CreateDirectory(Path.Combine(root, "real"));
            // "link" points at "real", so the target link/data would resolve inside real. Migrate
            // throws, and the assertion after it shows that no real/data folder was created.
            Directory.CreateSymbolicLink(Path.Combine(root, "link"), Path.Combine(root, "real"));

            Assert.Throws<IOException>(() =>
                HostStorage.Migrate(Path.Combine(root, "legacy"), Path.Combine(root, "link", "data"), false));
            Assert.False(Directory.Exists(Path.Combine(root, "real", "data")));
        }
        finally
        {
            Directory.Delete(root, recursive: true);
        }
    }
#pragma warning restore CA1416
}
