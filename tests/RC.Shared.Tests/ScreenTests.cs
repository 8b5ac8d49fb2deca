/*
 * Round-trips each screen packet kind through ScreenWireProtocol and checks that malformed packets
 * and out-of-range palettes are refused. It also tests the in-flight frame limit of
 * ScreenFrameWindow and how AdaptiveJpegQuality moves with delivery samples. Observe takes a
 * millisecond timestamp, so the tests control time directly.
 */
using RC.Shared.Protocol;

namespace RC.Shared.Tests;

public class ScreenTests
{
    [Fact]
    public void EachScreenPacketParsesBackToWhatWasWritten()
    {
        var begin = ScreenWireProtocol.FrameBegin(7, 1920, 1080);
        // TryReadHeader gives the type and sequence of any packet; the body of each kind is parsed
        // by its own method.
        Assert.True(ScreenWireProtocol.TryReadHeader(begin, out var type, out var sequence));
        Assert.Equal((ScreenPacketType.FrameBegin, 7), (type, sequence));
        Assert.Equal((1920, 1080), ScreenWireProtocol.ParseFrameBegin(begin));

        Assert.Equal(new ScreenCopyRect(1, 2, 3, 4, 5, 6),
            ScreenWireProtocol.ParseOperation(ScreenWireProtocol.CopyRect(7, 1, 2, 3, 4, 5, 6)));
        Assert.Equal(new ScreenFillRect(1, 2, 3, 4, 10, 20, 30),
            ScreenWireProtocol.ParseOperation(ScreenWireProtocol.FillRect(7, 1, 2, 3, 4, 10, 20, 30)));

        var image = Assert.IsType<ScreenImageRect>(ScreenWireProtocol.ParseOperation(
            ScreenWireProtocol.ImageRect(7, 1, 2, 3, 4, ScreenImageCodec.Png, new byte[] { 9, 8, 7 })));
        Assert.Equal((1, 2, 3, 4, ScreenImageCodec.Png), (image.X, image.Y, image.Width, image.Height, image.Codec));
        Assert.Equal(new byte[] { 9, 8, 7 }, image.Data);

        // Palette packets round-trip their BGR colour table and their runs in order.
        var palette = Assert.IsType<ScreenPaletteRleRect>(ScreenWireProtocol.ParseOperation(Palette()));
        Assert.Equal((1, 2, 3, 4), (palette.X, palette.Y, palette.Width, palette.Height));
        Assert.Equal(new[] { 0x102030, 0xFFFFFF }, palette.BgrPalette);
        Assert.Equal(new[] { new PaletteRun(5, 1), new PaletteRun(7, 0) }, palette.Runs);

        Assert.True(ScreenWireProtocol.TryReadHeader(ScreenWireProtocol.FrameEnd(7), out type, out sequence));
        Assert.Equal((ScreenPacketType.FrameEnd, 7), (type, sequence));
    }

    private static byte[] Palette() => ScreenWireProtocol.PaletteRleRect(7, 1, 2, 3, 4,
        new[] { 0x102030, 0xFFFFFF }, new[] { new PaletteRun(5, 1), new PaletteRun(7, 0) });

    /// <summary>
    /// Mutates the packet in place and returns it, so calls can be nested to change two bytes.
    /// </summary>
    private static byte[] Changed(byte[] packet, int offset, byte value)
    {
        packet[offset] = value;
        return packet;
    }

    /// <summary>
    /// Each entry is a valid packet with one defect: a trailing extra byte, a JPEG with no data, or
    /// one or two bytes changed at fixed offsets.
    /// </summary>
    public static TheoryData<byte[]> RefusedPackets => new()
    {
        ScreenWireProtocol.CopyRect(7, 1, 2, 3, 4, 5, 6).Append((byte)0).ToArray(),
        ScreenWireProtocol.ImageRect(7, 1, 2, 3, 4, ScreenImageCodec.Jpeg, []),
        Changed(ScreenWireProtocol.CopyRect(7, 1, 2, 3, 4, 5, 6), 2, 1),
        Changed(ScreenWireProtocol.CopyRect(7, 1, 2, 3, 4, 5, 6), 3, 9),
        Changed(Palette(), 24, 1),
        Changed(Changed(ScreenWireProtocol.PaletteRleRect(7, 0, 0, 1, 1, new int[256], [new PaletteRun(1, 0)]), 24, 1), 25, 1),
        Changed(Changed(Palette(), 32, 0), 33, 0),
        Changed(Palette(), 34, 2),
    };

    [Theory]
    [MemberData(nameof(RefusedPackets))]
    public void MalformedPacketsAreRefused(byte[] packet)
    {
        // Every defect surfaces as InvalidDataException, not as an index or argument exception.
        Assert.Throws<InvalidDataException>(() => ScreenWireProtocol.ParseOperation(packet));
    }

    [Fact]
    public void FrameBeginOfAWrongLengthIsRefused()
    {
        // One extra trailing byte is refused, so the FrameBegin length must be exact.
        Assert.Throws<InvalidDataException>(() =>
            ScreenWireProtocol.ParseFrameBegin(ScreenWireProtocol.FrameBegin(7, 1, 1).Append((byte)0).ToArray()));
    }

    [Theory]
    [InlineData(1)]
    [InlineData(257)]
    public void PaletteOutside2To256IsNotWritten(int colours)
    {
        // The writer itself throws for palettes of 1 or 257 colours.
        Assert.Throws<ArgumentOutOfRangeException>(() => ScreenWireProtocol.PaletteRleRect(7, 0, 0, 1, 1,
            new int[colours], [new PaletteRun(1, 0)]));
    }

    [Fact]
    public async Task FullWindowWaitsUntilAFrameCompletes()
    {
        // With capacity 1 and frame 1 begun, the window is full. The 50 ms wait returns false, and
        // a longer wait stays pending until Complete(1) frees the slot.
        var window = new ScreenFrameWindow(capacity: 1);
        window.Begin(1);

        Assert.False(await window.WaitAsync(TimeSpan.FromMilliseconds(50), CancellationToken.None));
        var waiting = window.WaitAsync(TimeSpan.FromSeconds(10), CancellationToken.None);
        Assert.False(waiting.IsCompleted);
        Assert.True(window.Complete(1));
        Assert.True(await waiting);

        window.Begin(2);
        // Reset forgets frames in flight, so the wait succeeds at once, and completing frame 2
        // afterwards returns false.
        window.Reset();
        Assert.True(await window.WaitAsync(TimeSpan.Zero, CancellationToken.None));
        Assert.False(window.Complete(2));
    }

    [Fact]
    public void SequenceZeroOrARepeatIsRefused()
    {
        var window = new ScreenFrameWindow();
        window.Begin(5);

        // Sequence zero and a sequence already in flight both throw InvalidOperationException.
        Assert.Throws<InvalidOperationException>(() => window.Begin(0));
        Assert.Throws<InvalidOperationException>(() => window.Begin(5));
    }

    [Fact]
    public async Task CallersCancellationThrowsFromWait()
    {
        var window = new ScreenFrameWindow(capacity: 1);
        window.Begin(1);
        using var cancellation = new CancellationTokenSource();

        var waiting = window.WaitAsync(TimeSpan.FromSeconds(10), cancellation.Token);
        // Cancelling the caller's token ends the pending wait with an exception instead of a false
        // result.
        cancellation.Cancel();

        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => waiting);
    }

    /// <summary>
    /// The defaults describe a healthy sample: nothing buffered, no send wait, an ack value of 10,
    /// adaptive on.
    /// </summary>
    private static ScreenDeliverySample Sample(ulong buffered = 0, double sendWait = 0, double ack = 10,
        bool adaptive = true) => new(20_000, buffered, sendWait, ack, adaptive);

    [Fact]
    public void JpegQualityFollowsCongestionAndResets()
    {
        var quality = new AdaptiveJpegQuality();
        Assert.Equal(70, quality.Quality);

        // A send wait of 40 lowers quality from 70 to 60. Select then lowers it for backlog: to 55
        // at 250,000 buffered and to 50 at 750,000.
        quality.Observe(Sample(sendWait: 40), 1_000);
        Assert.Equal(60, quality.Quality);
        Assert.Equal(55, quality.Select(250_000));
        Assert.Equal(50, quality.Select(750_000));

        quality.Reset();
        Assert.Equal(70, quality.Quality);
    }

    [Theory]
    [InlineData(750_000ul, 0d, 60)]
    [InlineData(250_000ul, 0d, 65)]
    public void CongestionLowersByTenAndBacklogByFive(ulong buffered, double sendWait, int expected)
    {
        var quality = new AdaptiveJpegQuality();

        // A backlog of 750,000 lowers quality by ten, as congestion does; 250,000 lowers it by
        // five.
        quality.Observe(Sample(buffered, sendWait), 1_000);

        Assert.Equal(expected, quality.Quality);
    }

    [Fact]
    public void EightHealthySamplesInARowASecondAfterTheLastChangeRaiseByTwo()
    {
        var quality = new AdaptiveJpegQuality();
        quality.Observe(Sample(sendWait: 40), 10_000);
        for (var i = 0; i < 7; i++) quality.Observe(Sample(), 11_000);
        // A send wait of 5 doesn't lower quality but breaks the streak, so the second run of seven
        // leaves quality at 60.
        quality.Observe(Sample(sendWait: 5), 11_000);
        for (var i = 0; i < 7; i++) quality.Observe(Sample(), 11_000);
        Assert.Equal(60, quality.Quality);

        // This eighth healthy sample comes under a second after the change at 10,000, so there is
        // no raise. The next one at 11,000 raises quality by two.
        quality.Observe(Sample(), 10_999);
        Assert.Equal(60, quality.Quality);
        quality.Observe(Sample(), 11_000);
        Assert.Equal(62, quality.Quality);
    }

    [Fact]
    public void QualityStaysWithin45And85()
    {
        var quality = new AdaptiveJpegQuality();
        // Ten congested samples stop at 45, and Select goes no lower even with a backlog.
        for (var i = 0; i < 10; i++) quality.Observe(Sample(buffered: 750_000), 0);
        Assert.Equal(45, quality.Quality);
        Assert.Equal(45, quality.Select(750_000));

        // Eight healthy samples each second raise quality by two per second until it is capped at
        // 85.
        for (var now = 1_000; now < 200_000; now += 1_000)
            for (var i = 0; i < 8; i++) quality.Observe(Sample(), now);
        Assert.Equal(85, quality.Quality);
    }

    [Theory]
    [InlineData(false, 10d)]
    [InlineData(true, double.NaN)]
    public void SamplesWithoutAdaptiveJpegOrWithBadTimingsTeachNothing(bool adaptive, double ack)
    {
        var quality = new AdaptiveJpegQuality();

        // With adaptive off, or with a NaN ack, even a heavy backlog leaves quality at 70.
        quality.Observe(Sample(buffered: 750_000, ack: ack, adaptive: adaptive), 1_000);

        Assert.Equal(70, quality.Quality);
    }
}
