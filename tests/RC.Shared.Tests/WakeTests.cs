/*
 * Exercises the Wake-on-LAN pieces: magic-packet bytes, MAC normalization, directed-broadcast and
 * subnet math in MagicPacket, then WakeRelaySender end to end. The relay tests inject a fixed
 * clock, one adapter, one local rule and a recording transport, so each acknowledgement code can
 * be traced to one condition. The transport counts its calls, so a test can fail only the first
 * send and then check that a retry of the same dispatch goes through.
 */
using System.Net;
using System.Reflection;
using System.Text.Json;
using RC.Shared.Wake;

namespace RC.Shared.Tests;

public class WakeTests
{
    [Fact]
    public void MagicPacketIsSixFfBytesAndTheMacSixteenTimes()
    {
        var packet = MagicPacket.Build("00-11-22-33-44-5a");

        // 102 bytes is a 6-byte 0xFF header plus the 6-byte MAC repeated 16 times, which the loop
        // checks block by block from offset 6.
        Assert.Equal(102, packet.Length);
        Assert.All(packet[..6], b => Assert.Equal(0xFF, b));
        for (var i = 6; i < 102; i += 6) Assert.Equal(new byte[] { 0x00, 0x11, 0x22, 0x33, 0x44, 0x5A }, packet[i..(i + 6)]);
        // A /24 keeps the first three octets and sets the host octet to all ones, so .20 gives
        // .255.
        Assert.Equal(IPAddress.Parse("192.168.1.255"), MagicPacket.Broadcast("192.168.1.20", 24));
        Assert.True(MagicPacket.SameSubnet(new("192.168.1.20", 24), new("192.168.1.200", 24)));
        // The same address with a different prefix counts as a different subnet, so the prefix is
        // part of the comparison.
        Assert.False(MagicPacket.SameSubnet(new("192.168.1.20", 24), new("192.168.1.20", 23)));
        // An unparseable address yields false here rather than an exception.
        Assert.False(MagicPacket.SameSubnet(new("192.168.1.20", 24), new("not an address", 24)));
    }

    [Theory]
    [InlineData("00-11-22-33-44-5a")]
    [InlineData("00:11:22:33:44:5A")]
    [InlineData("00112233445a")]
    public void DashColonAndBareMacsNormalize(string mac)
    {
        Assert.Equal("00:11:22:33:44:5A", MagicPacket.NormalizeMac(mac));
    }

    [Theory]
    [InlineData("00-11:22-33-44-55")]
    [InlineData("00.11.22.33.44.55")]
    [InlineData("01:11:22:33:44:55")]
    [InlineData("00:00:00:00:00:00")]
    [InlineData("00:11:22:33:44")]
    public void MixedSeparatorsGroupAndZeroMacsAreRefused(string mac)
    {
        // The cases cover mixed separators, dots, a first octet with its low (group) bit set, the
        // all-zero MAC and only five groups.
        Assert.Throws<ArgumentException>(() => MagicPacket.NormalizeMac(mac));
    }

    [Theory]
    [InlineData("10.0.0.1", 1, "127.255.255.255")]
    [InlineData("10.0.0.1", 30, "10.0.0.3")]
    [InlineData("10.0.0.1", 0, null)]
    [InlineData("10.0.0.1", 31, null)]
    [InlineData("fe80::1", 24, null)]
    [InlineData("127.0.0.1", 8, null)]
    [InlineData("0.1.2.3", 8, null)]
    [InlineData("224.0.0.1", 8, null)]
    [InlineData("10.0.0.0", 24, null)]
    [InlineData("10.0.0.255", 24, null)]
    public void DirectedBroadcastOnlyForAUsableIpv4AddressWithPrefix1To30(string address, int prefix, string? expected)
    {
        if (expected is null) Assert.Throws<ArgumentException>(() => MagicPacket.Broadcast(address, prefix));
        else Assert.Equal(IPAddress.Parse(expected), MagicPacket.Broadcast(address, prefix));
    }

    /// <summary>
    /// A frozen clock makes expiry checks deterministic against the fixed instant Now.
    /// </summary>
    private sealed class Clock(DateTimeOffset now) : TimeProvider
    {
        public override DateTimeOffset GetUtcNow() => now;
    }

    private static readonly DateTimeOffset Now = new(2026, 12, 18, 12, 0, 0, TimeSpan.Zero);
    private static readonly WakeAdapter Adapter = new("eth0", "00:AA:BB:CC:DD:EE", "Ethernet", true, [new("192.168.1.20", 24)]);
    private static readonly LocalWakeRule Rule = new("office", "eth0", "pc-7", "00-11-22-33-44-55");

    /// <summary>
    /// By default each call gets a fresh operation and attempt id and expires 30 seconds after Now.
    /// </summary>
    private static WakeDispatch Dispatch(DateTimeOffset? expires = null, Guid? attempt = null) => new(
        Guid.NewGuid(), attempt ?? Guid.NewGuid(), "pc-7", "office", "00:11:22:33:44:55", "eth0", "192.168.1.20", 24,
        expires ?? Now.AddSeconds(30));

    /// <summary>
    /// Records every command before calling the delegate with the 1-based number of sends so far,
    /// so a test can fail only the first call.
    /// </summary>
    private sealed class Transport(Func<int, CancellationToken, int> send)
    {
        public List<WakeDispatch> Sent { get; } = [];

        public Task<int> SendAsync(WakeDispatch command, CancellationToken cancellationToken)
        {
            Sent.Add(command);
            return Task.FromResult(send(Sent.Count, cancellationToken));
        }
    }

    private static WakeRelaySender Sender(Transport transport, WakeAdapter? adapter = null, LocalWakeRule? rule = null) =>
        new(() => [adapter ?? Adapter], () => [rule ?? Rule], new Clock(Now), transport.SendAsync);

    [Fact]
    public async Task RelaySendsTheDispatchPermittedByTheLocalPolicy()
    {
        // No rule provider is passed below, so the rule reaches the sender through the JSON file
        // named by RC_WOL_POLICY.
        var policyFile = Path.GetTempFileName();
        File.WriteAllText(policyFile, JsonSerializer.Serialize(new[] { Rule }));
        Environment.SetEnvironmentVariable("RC_WOL_POLICY", policyFile);
        try
        {
            var transport = new Transport((_, _) => 3);
            using var sender = new WakeRelaySender(() => [Adapter], time: new Clock(Now), transport: transport.SendAsync);
            var dispatch = Dispatch();

            var acknowledgement = await sender.ExecuteAsync(dispatch, CancellationToken.None);

            // The packet count in the acknowledgement is the value the transport returned (3).
            Assert.Equal(new WakeAcknowledgement(dispatch.OperationId, dispatch.AttemptId, "WOL-SENT", 3), acknowledgement);
            Assert.Equal([dispatch], transport.Sent);
            var report = sender.Report();
            Assert.Equal((1, true, Now), (report.Version, report.Sender, report.ObservedAt));
            Assert.Equal([Adapter], report.Adapters);
            // Runs against the machine's real adapters and expects every MAC already in normalized
            // form.
            Assert.All(WakeRelaySender.CollectAdapters(), adapter => Assert.Equal(MagicPacket.NormalizeMac(adapter.Mac), adapter.Mac));
        }
        finally
        {
            // Clearing the variable and deleting the file in finally keeps the policy from leaking
            // into other tests even when an assertion fails.
            Environment.SetEnvironmentVariable("RC_WOL_POLICY", null);
            File.Delete(policyFile);
        }
    }

    [Theory]
    [InlineData("expired", "WOL-EXPIRED")]
    [InlineData("adapter-down", "WOL-ADAPTER")]
    [InlineData("other-mac", "WOL-TARGET-CHANGED")]
    public async Task StaleDispatchIsRefusedBeforeAnySend(string change, string code)
    {
        var transport = new Transport((_, _) => 3);
        using var sender = Sender(transport,
            change == "adapter-down" ? Adapter with { Up = false } : null,
            change == "other-mac" ? Rule with { Mac = "00-11-22-33-44-56" } : null);

        // An expiry equal to Now already counts as expired.
        var acknowledgement = await sender.ExecuteAsync(Dispatch(change == "expired" ? Now : null), CancellationToken.None);

        // Every refusal reports zero packets and never reaches the transport.
        Assert.Equal((code, 0), (acknowledgement.Code, acknowledgement.PacketCount));
        Assert.Empty(transport.Sent);
    }

    [Fact]
    public async Task RepeatedAttemptIsNotSentTwice()
    {
        var transport = new Transport((_, _) => 3);
        using var sender = Sender(transport);
        var attempt = Guid.NewGuid();

        await sender.ExecuteAsync(Dispatch(attempt: attempt), CancellationToken.None);
        // The second dispatch has a new operation id but the same attempt id, so deduplication is
        // keyed on the attempt.
        var repeated = await sender.ExecuteAsync(Dispatch(attempt: attempt), CancellationToken.None);

        Assert.Equal(("WOL-SENT", 0), (repeated.Code, repeated.PacketCount));
        Assert.Single(transport.Sent);
    }

    /// <summary>
    /// The exception type is non-public, so it is built by reflection with its packet count and
    /// cancelled flag.
    /// </summary>
    private static Exception DeliveryFailure(int count, bool cancelled) => (Exception)Activator.CreateInstance(
        typeof(WakeRelaySender).GetNestedType("PacketDeliveryException", BindingFlags.NonPublic)!, count, cancelled)!;

    [Theory]
    [InlineData("cancel", "WOL-CANCELLED", 0)]
    [InlineData("deadline", "WOL-TIMEOUT", 0)]
    [InlineData("cancelled-delivery", "WOL-CANCELLED", 0)]
    [InlineData("timed-out-delivery", "WOL-TIMEOUT", 0)]
    [InlineData("partial-delivery", "WOL-SEND-FAILED", 2)]
    [InlineData("no-delivery", "WOL-UNAVAILABLE", 0)]
    public async Task CancellationTimeOutAndSendFailuresHaveTheirCodes(string failure, string code, int count)
    {
        using var caller = new CancellationTokenSource();
        var transport = new Transport((sent, token) =>
        {
            // Only the first send fails; later sends report 3 packets, which the retry at the end
            // relies on.
            if (sent > 1) return 3;
            if (failure is "cancel" or "cancelled-delivery") caller.Cancel();
            // Whether a cancellation becomes CANCELLED or TIMEOUT depends on whether the caller's
            // token was cancelled, not on the exception's own token or flag.
            throw failure switch
            {
                "cancel" => new OperationCanceledException(token),
                "deadline" => new OperationCanceledException(new CancellationToken(true)),
                "cancelled-delivery" or "timed-out-delivery" => DeliveryFailure(0, true),
                "partial-delivery" => DeliveryFailure(2, false),
                _ => DeliveryFailure(0, false),
            };
        });
        using var sender = Sender(transport);
        var dispatch = Dispatch();

        var acknowledgement = await sender.ExecuteAsync(dispatch, caller.Token);

        Assert.Equal((code, count), (acknowledgement.Code, acknowledgement.PacketCount));
        // A failed attempt may be retried.
        Assert.Equal("WOL-SENT", (await sender.ExecuteAsync(dispatch, CancellationToken.None)).Code);
        Assert.Equal(2, transport.Sent.Count);
    }
}
