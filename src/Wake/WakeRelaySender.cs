/*
 * Sends a dispatched wake command as UDP broadcast packets, but only after the command passes
 * expiry, adapter and local-policy checks, and reports the adapter inventory. ExecuteAsync reads
 * the inventory and policy through injectable delegates, then runs the transport while holding a
 * one-slot semaphore. The `seen` map is shared state under that semaphore: it suppresses repeats
 * of the same attempt id until that attempt expires. Every outcome, including a failed send,
 * becomes an acknowledgement code, except unexpected exceptions, which are rethrown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace RC.Shared.Wake;

public sealed class WakeRelaySender : IDisposable {
  private readonly Func<WakeAdapter[]> inventory;
  private readonly Func<LocalWakeRule[]> policy;
  private readonly TimeProvider time;
  private readonly Func<WakeDispatch, CancellationToken, Task<int>> transport;
  private readonly SemaphoreSlim gate = new(1, 1);
  /// <summary>
  /// Maps each attempt id to its ExpiresAt and holds at most 32 entries; entries whose expiry has
  /// passed are purged on each execution.
  /// </summary>
  private readonly Dictionary<Guid, DateTimeOffset> seen = new();

  public WakeRelaySender(Func<WakeAdapter[]>? inventory = null, Func<LocalWakeRule[]>? policy = null,
    TimeProvider? time = null,
    Func<WakeDispatch, CancellationToken, Task<int>>? transport = null) {
    this.inventory = inventory ?? CollectAdapters;
    this.policy = policy ?? ReadLocalPolicy;
    this.time = time ?? TimeProvider.System;
    this.transport = transport ?? SendUdpAsync;
  }

  public static LocalWakeRule[] ReadLocalPolicy() {
    var path = Environment.GetEnvironmentVariable("RC_WOL_POLICY");
    if (string.IsNullOrWhiteSpace(path)) return [];
    var file = new FileInfo(path);
    // Checks the file size before reading, capping the file at 65536 bytes and the parsed array at
    // 128 rules.
    if (file.Length > 65536) throw new InvalidDataException("Wake policy exceeds limit.");
    var value = JsonSerializer.Deserialize<LocalWakeRule[]>(File.ReadAllText(path)) ?? [];
    return value.Length <= 128 ? value : throw new InvalidDataException("Wake policy exceeds limit.");
  }

  public WakeInventory Report() =>
    new(1, policy().Length > 0, inventory(), time.GetUtcNow());

  public async Task<WakeAcknowledgement> ExecuteAsync(WakeDispatch command, CancellationToken cancellationToken) {
    if (command.ExpiresAt <= time.GetUtcNow()) return Ack("WOL-EXPIRED");
    var current = inventory();
    if (!current.Any(a => a.Id == command.InterfaceId && a.Up))
      return Ack("WOL-ADAPTER");
    // command.Mac is compared unnormalized against each rule's normalized MAC, so it matches only
    // if it already has the form NormalizeMac produces.
    if (!policy().Any(r => r.Network == command.Network &&
        r.InterfaceId == command.InterfaceId && r.TargetId == command.TargetId &&
        MagicPacket.NormalizeMac(r.Mac) == command.Mac))
      return Ack("WOL-TARGET-CHANGED");
    await gate.WaitAsync(cancellationToken);
    try {
      var now = time.GetUtcNow();
      foreach (var old in seen.Where(p => p.Value <= now).Select(p => p.Key).ToArray())
        seen.Remove(old);
      // A repeated attempt id that has not expired is acknowledged as sent with count 0 and
      // nothing is sent again.
      if (seen.TryGetValue(command.AttemptId, out _)) return Ack("WOL-SENT");
      // At capacity this evicts whichever entry enumerates first, which is not necessarily the
      // oldest.
      if (seen.Count >= 32) seen.Remove(seen.First().Key);
      // The id is recorded before sending and removed on every failure path, so only a successful
      // send blocks a retry.
      seen[command.AttemptId] = command.ExpiresAt;

    // The transport runs inside the gate, so sends from concurrent calls never overlap.
    try {
      var sent = await transport(command, cancellationToken);
      return Ack("WOL-SENT", sent);
    } catch (OperationCanceledException ex) {
      seen.Remove(command.AttemptId);
      // Cancellation from any token other than the caller's is reported as a timeout.
      return Ack(ex.CancellationToken == cancellationToken ? "WOL-CANCELLED" : "WOL-TIMEOUT");
    } catch (PacketDeliveryException ex) {
      seen.Remove(command.AttemptId);
      // Any packet sent gives WOL-SEND-FAILED with its count; with none sent, cancellation gives
      // CANCELLED or TIMEOUT, and a socket error gives UNAVAILABLE.
      return Ack(ex.Count > 0 ? "WOL-SEND-FAILED" :
        ex.Cancelled ? (cancellationToken.IsCancellationRequested ? "WOL-CANCELLED" : "WOL-TIMEOUT") :
        "WOL-UNAVAILABLE", ex.Count);
    } catch {
      seen.Remove(command.AttemptId);
      throw;
    }
    } finally {
      gate.Release();
    }

    WakeAcknowledgement Ack(string code, int count = 0) =>
      new(command.OperationId, command.AttemptId, code, count);
  }

  private sealed class PacketDeliveryException(int count, bool cancelled) : Exception {
    public int Count { get; } = count;
    public bool Cancelled { get; } = cancelled;
  }

  /// <summary>
  /// An Ethernet adapter is kept if its id is listed in RC_WOL_ADAPTER_IDS, or if its name and
  /// description contain none of the excluded words. Only the first 16 are examined.
  /// </summary>
  public static WakeAdapter[] CollectAdapters() =>
    NetworkInterface.GetAllNetworkInterfaces()
      .Where(n => n.NetworkInterfaceType == NetworkInterfaceType.Ethernet &&
        ((Environment.GetEnvironmentVariable("RC_WOL_ADAPTER_IDS") ?? "")
          .Split(',').Contains(n.Id) ||
         !new[] { "virtual", "vpn", "tap", "tun", "veth", "docker", "bridge", "hyper-v" }
           .Any(s => (n.Name + " " + n.Description).Contains(s, StringComparison.OrdinalIgnoreCase))))
      .Take(16)
      .Select(n => {
        var mac = n.GetPhysicalAddress().ToString();
        // An adapter whose MAC fails normalization yields null and is then filtered out.
        try { mac = MagicPacket.NormalizeMac(mac); } catch (ArgumentException) { return null; }
        var addresses = n.GetIPProperties().UnicastAddresses
          .Where(a => a.Address.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(a.Address))
          .Take(8)
          .Select(a => new WakeAddress(a.Address.ToString(), a.PrefixLength)).ToArray();
        return new WakeAdapter(n.Id, mac, "Ethernet", n.OperationalStatus == OperationalStatus.Up,
          addresses, "Unknown: firmware, power states and NIC configuration require inspection");
      }).Where(a => a != null).Cast<WakeAdapter>().ToArray();

  private static async Task<int> SendUdpAsync(WakeDispatch command, CancellationToken cancellationToken) {
    using var socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
    socket.EnableBroadcast = true;
    // Binding to the command's local address makes the broadcast leave from that address, and port
    // 0 lets the system pick the source port.
    socket.Bind(new IPEndPoint(IPAddress.Parse(command.LocalAddress), 0));
    var endpoint = new IPEndPoint(MagicPacket.Broadcast(
      command.LocalAddress, command.PrefixLength), command.Port);
    var packet = MagicPacket.Build(command.Mac);
    var count = 0;
    try {
      // With PacketCount 3 this sends, waits, sends, waits and sends, with no delay after the last
      // packet; a count of 0 sends nothing and returns 0.
      for (var i = 0; i < command.PacketCount; i++) {
      cancellationToken.ThrowIfCancellationRequested();
      await socket.SendToAsync(packet.AsMemory(), SocketFlags.None, endpoint, cancellationToken);
      count++;
      if (i + 1 < command.PacketCount)
        await Task.Delay(command.IntervalMilliseconds, cancellationToken);
      }
    } catch (Exception ex) when (ex is SocketException or OperationCanceledException) {
      // Carries the number of packets sent before the fault, so the caller can tell a partial send
      // from none.
      throw new PacketDeliveryException(count, ex is OperationCanceledException);
    }
    return count;
  }

  public void Dispose() => gate.Dispose();
}
