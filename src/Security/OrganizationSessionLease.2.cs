using RC.Shared.Protocol;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Threading;

namespace RC.Shared.Security;

// Ownership of an organization device session and its authorized input surface.
public sealed class OrganizationSessionLease(
  OrganizationSessionAuthorization identity) : IDisposable {
  private long deadline;
  private readonly CancellationTokenSource stop = new();
  private readonly ConcurrentDictionary<DeviceCapability, bool> used = new();
  public event Action<DeviceCapability>? CapabilityUsed;
  public bool IsCurrent => Stopwatch.GetTimestamp() < Interlocked.Read(ref deadline);
  public bool Allows(DeviceCapability required) {
    if (!IsCurrent || (identity.Capabilities & required) != required) return false;
    if (identity.OrganizationId > 0 && required != 0 && used.TryAdd(required, true))
      CapabilityUsed?.Invoke(required);
    return true;
  }

  public async Task StartAsync(
    Func<CancellationToken, Task<OrganizationSessionAuthorization>> renew,
    Func<Task> close) {
    await RenewAsync(renew);
    _ = WatchAsync(close);
    _ = RenewLoopAsync(renew, close);
  }

  private async Task RenewAsync(
    Func<CancellationToken, Task<OrganizationSessionAuthorization>> renew) {
    var started = Stopwatch.GetTimestamp();
    using var timeout = CancellationTokenSource.CreateLinkedTokenSource(stop.Token);
    timeout.CancelAfter(TimeSpan.FromSeconds(3));
    var next = await renew(timeout.Token).WaitAsync(TimeSpan.FromSeconds(3), stop.Token);
    if (next != identity || next.LifetimeSeconds is < 1 or > 10 || next.ProtocolVersion != 1)
      throw new InvalidOperationException("Session authorization changed.");
    Interlocked.Exchange(ref deadline, started +
      next.LifetimeSeconds * Stopwatch.Frequency);
  }

  private async Task WatchAsync(Func<Task> close) {
    try {
      using var timer = new PeriodicTimer(TimeSpan.FromMilliseconds(250));
      while (await timer.WaitForNextTickAsync(stop.Token)) if (!IsCurrent) {
        await close();
        return;
      }
    } catch (OperationCanceledException) { }
  }

  private async Task RenewLoopAsync(
    Func<CancellationToken, Task<OrganizationSessionAuthorization>> renew, Func<Task> close) {
    try {
      using var timer = new PeriodicTimer(TimeSpan.FromSeconds(2));
      while (await timer.WaitForNextTickAsync(stop.Token)) await RenewAsync(renew);
    } catch (OperationCanceledException) when (stop.IsCancellationRequested) {
    } catch {
      Interlocked.Exchange(ref deadline, 0);
      await close();
    }
  }

  public bool AllowsIncoming(MessageType type) => identity.OrganizationId == 0 ? IsCurrent :
    type switch {
      MessageType.MouseMove or MessageType.MouseButton or MessageType.MouseScroll or
      MessageType.KeyEvent or MessageType.InputUnlock or MessageType.SecureAttention or MessageType.TextInput =>
        Allows(DeviceCapability.RemoteInput),
      MessageType.InputLock => !identity.Attended && Allows(DeviceCapability.RemoteInput),
      MessageType.ClipboardText or MessageType.ClipboardData or MessageType.ClipboardDataChunk =>
        Allows(DeviceCapability.ClipboardWrite),
      MessageType.ClipboardFilesAvailable or MessageType.ClipboardFilesFetchRequest or MessageType.ClipboardFilesInvalidate =>
        Allows(DeviceCapability.ClipboardRead | DeviceCapability.ClipboardWrite | DeviceCapability.FileUpload | DeviceCapability.FileDownload),
      MessageType.FileChunkHeader or MessageType.FileChunk => Allows(DeviceCapability.FileUpload),
      MessageType.FileBrowseRequest or MessageType.FileDriveListRequest or MessageType.FileDownloadRequest => Allows(DeviceCapability.FileDownload),
      MessageType.FileChunkAck or MessageType.FileTransferComplete or MessageType.FileTransferError or MessageType.FileTransferCancel => IsCurrent,
      MessageType.MonitorSelect or MessageType.FrameAck or MessageType.AudioMute or MessageType.ClientToken or MessageType.LatencyProbe => IsCurrent,
      _ => false,
    };
  public void Dispose() { Interlocked.Exchange(ref deadline, 0); stop.Cancel(); }
}
