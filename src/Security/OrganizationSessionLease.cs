using System.Collections.Concurrent;
using System.Diagnostics;
using RC.Shared.Protocol;

namespace RC.Shared.Security;

/// <summary>
/// Keeps organization authority tied to the exact cryptographically verified
/// controller controlling this session. IsCurrent is a monotonic local read so
/// hot-path capability checks do not contact the network.
/// </summary>
public sealed class OrganizationSessionLease : IDisposable
{
    private OrganizationSessionAuthorization _identity;
    private long _deadline;
    private readonly CancellationTokenSource _stop = new();
    private readonly ConcurrentDictionary<DeviceCapability, bool> _used = new();

    // Audit a capability only when an organization controller actually exercises it.
    public event Action<DeviceCapability>? CapabilityUsed;

    public OrganizationSessionLease(OrganizationSessionAuthorization identity)
        => _identity = identity;

    public bool IsCurrent => Stopwatch.GetTimestamp() < Interlocked.Read(ref _deadline);

    public bool Allows(DeviceCapability required)
    {
        if (!IsCurrent || (_identity.Capabilities & required) != required) return false;
        if (_identity.OrganizationId > 0 && required != DeviceCapability.None && _used.TryAdd(required, true))
            CapabilityUsed?.Invoke(required);
        return true;
    }

    public async Task StartAsync(
        Func<CancellationToken, Task<OrganizationSessionAuthorization>> renew,
        Func<Task> close)
    {
        // Refuse bytes until one complete server-signed authorization proof is accepted.
        await RenewAsync(renew);
        _ = WatchAsync(close);
        _ = RenewLoopAsync(renew, close);
    }

    private async Task RenewAsync(Func<CancellationToken, Task<OrganizationSessionAuthorization>> renew)
    {
        var started = Stopwatch.GetTimestamp();
        using var attempt = CancellationTokenSource.CreateLinkedTokenSource(_stop.Token);
        attempt.CancelAfter(TimeSpan.FromSeconds(3));
        // Contain buggy/custom callers as well; production attempts also observe
        // their own cancellation token instead of leaving an abandoned request.
        var next = await renew(attempt.Token)
            .WaitAsync(TimeSpan.FromSeconds(3), _stop.Token);
        if (next != _identity || next.LifetimeSeconds is < 1 or > 10 || next.ProtocolVersion != 1)
            throw new InvalidOperationException("Session authorization changed.");
        Interlocked.Exchange(ref _deadline, started + next.LifetimeSeconds * Stopwatch.Frequency);
    }

    private async Task WatchAsync(Func<Task> close)
    {
        try
        {
            using var timer = new PeriodicTimer(TimeSpan.FromMilliseconds(250));
            while (await timer.WaitForNextTickAsync(_stop.Token))
                if (!IsCurrent) { await close(); return; }
        }
        catch (OperationCanceledException) { }
    }

    private async Task RenewLoopAsync(Func<CancellationToken, Task<OrganizationSessionAuthorization>> renew, Func<Task> close)
    {
        try
        {
            using var timer = new PeriodicTimer(TimeSpan.FromSeconds(2));
            while (await timer.WaitForNextTickAsync(_stop.Token)) await RenewAsync(renew);
        }
        catch (OperationCanceledException) when (_stop.IsCancellationRequested) { }
        catch
        {
            // Expire locally before calling into the server again; a network
            // failure cannot leave a previously signed deadline usable.
            Interlocked.Exchange(ref _deadline, 0);
            await close();
        }
    }

    /// <summary>
    /// Checks the access required by one wire message. Shared library callers
    /// without an organization identity retain the previous connection-only model.
    /// </summary>
    /// <param name="type">The incoming protocol message type.</param>
    public bool AllowsIncoming(MessageType type)
    {
        if (_identity.OrganizationId == 0) return IsCurrent;
        return type switch
        {
            // Remote input requires the remote-input capability.
            MessageType.MouseMove or MessageType.MouseButton or MessageType.MouseScroll or
            MessageType.KeyEvent or MessageType.InputUnlock or MessageType.SecureAttention or MessageType.TextInput
                => Allows(DeviceCapability.RemoteInput),
            MessageType.InputLock => !_identity.Attended && Allows(DeviceCapability.RemoteInput),
            MessageType.ClipboardText or MessageType.ClipboardData or MessageType.ClipboardDataChunk =>
                Allows(DeviceCapability.ClipboardWrite),
            MessageType.ClipboardFilesAvailable or MessageType.ClipboardFilesFetchRequest or
            MessageType.ClipboardFilesInvalidate =>
                Allows(DeviceCapability.ClipboardRead | DeviceCapability.ClipboardWrite | DeviceCapability.FileUpload | DeviceCapability.FileDownload),
            MessageType.FileChunkHeader or MessageType.FileChunk or MessageType.FileTransferResumeQuery =>
                Allows(DeviceCapability.FileUpload),
            MessageType.FileBrowseRequest or MessageType.FileDriveListRequest or MessageType.FileDownloadRequest =>
                Allows(DeviceCapability.FileDownload),
            // Existing direction switches are also used by the uploading peer.
            MessageType.FileChunkAck or MessageType.FileTransferComplete or MessageType.FileTransferError or
            MessageType.FileTransferCancel or MessageType.FileTransferResumeState => IsCurrent,
            // Bounded live-session commands require a current capability grant but no file class.
            MessageType.MonitorSelect or MessageType.FrameAck or MessageType.AudioMute or
            MessageType.ClientToken or MessageType.LatencyProbe or MessageType.ScreenVideoRequest => IsCurrent,
            MessageType.SessionRecordingNotice => IsCurrent,
            _ => false
        };
    }

    public void Dispose()
    {
        Interlocked.Exchange(ref _deadline, 0);
        _stop.Cancel();
    }
}
