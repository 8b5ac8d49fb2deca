/*
 * Checks the data-channel envelope's JSON form, clipboard framing and reassembly, clipboard
 * file-size warnings, and that one request model passes ASP.NET Core model validation. The
 * clipboard tests decode each frame with Read and feed the chunk payloads to a
 * ClipboardChunkAssembler. The assembler reports a message only when the last valid chunk arrives.
 */
using System.Text.Json;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Abstractions;
using Microsoft.AspNetCore.Mvc.ModelBinding.Validation;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;
using RC.Shared.Protocol;

namespace RC.Shared.Tests;

public class MessagingTests
{
    private static DataChannelEnvelope Read(byte[] frame) => JsonSerializer.Deserialize<DataChannelEnvelope>(frame)!;

    [Fact]
    public void EnvelopeCarriesTheTypeNumberAndThePayload()
    {
        var frame = JsonSerializer.Serialize(DataChannelEnvelope.Wrap(MessageType.SessionRecordingNotice,
            new SessionRecordingNoticeMessage(true, "policy")));

        // Type is written first and as a number, not as the enum name.
        Assert.StartsWith("{\"Type\":55,", frame);
        var envelope = JsonSerializer.Deserialize<DataChannelEnvelope>(frame)!;
        Assert.Equal(MessageType.SessionRecordingNotice, envelope.Type);
        Assert.Equal(new SessionRecordingNoticeMessage(true, "policy"), envelope.Unwrap<SessionRecordingNoticeMessage>());
    }

    [Fact]
    public void PayloadThatIsNotJsonThrows()
    {
        // The payload stays a string until Unwrap parses it, so bad JSON surfaces there as a
        // JsonException subtype.
        var envelope = new DataChannelEnvelope(MessageType.MouseMove, "{not json");

        Assert.ThrowsAny<JsonException>(() => envelope.Unwrap<InputMouseMove>());
    }

    [Fact]
    public void NamedOrganizationRequestWithoutDescriptionPassesModelValidation()
    {
        // Builds a minimal MVC container so that the real object model validator runs on the
        // request.
        var services = new ServiceCollection().AddLogging().AddControllers().Services.BuildServiceProvider();
        var context = new ActionContext(new DefaultHttpContext { RequestServices = services }, new RouteData(), new ActionDescriptor());

        // An empty prefix records any errors in context.ModelState, so IsValid shows that the null
        // description was accepted.
        services.GetRequiredService<IObjectModelValidator>().Validate(context, null, "", new NamedOrganizationRequest(1, "Ops", null));

        Assert.True(context.ModelState.IsValid);
    }

    [Fact]
    public void LargeClipboardTravelsInChunksThatReassemble()
    {
        var text = new string('x', 200_000);
        // 200,000 characters do not fit one direct frame, so every frame is a ClipboardDataChunk
        // envelope.
        var frames = ClipboardWireProtocol.Encode(new ClipboardDataMessage(text, null, null, null));

        var assembler = new ClipboardChunkAssembler();
        ClipboardDataMessage? message = null;
        foreach (var frame in frames)
        {
            var envelope = Read(frame);
            Assert.Equal(MessageType.ClipboardDataChunk, envelope.Type);
            // TryAdd returns true only for the final frame, and only then sets message.
            Assert.Equal(frame == frames[^1], assembler.TryAdd(envelope.Unwrap<ClipboardDataChunkMessage>()!, out message));
        }
        Assert.Equal(text, message!.Text);
    }

    [Fact]
    public void ClipboardUpTo64KiBIsOneClipboardDataFrame()
    {
        // Encoding empty text measures the fixed frame overhead. Each 'x' adds one byte, so this
        // text fills exactly DirectEnvelopeBytes.
        var overhead = ClipboardWireProtocol.Encode(new ClipboardDataMessage("", null, null, null))[0].Length;
        var fits = new ClipboardDataMessage(new string('x', ClipboardWireProtocol.DirectEnvelopeBytes - overhead), null, null, null);

        var frames = ClipboardWireProtocol.Encode(fits);

        Assert.Equal(ClipboardWireProtocol.DirectEnvelopeBytes, Assert.Single(frames).Length);
        Assert.Equal(fits.Text, Read(frames[0]).Unwrap<ClipboardDataMessage>()!.Text);
        // One more character goes past the limit, and Encode switches to several chunk frames.
        Assert.True(ClipboardWireProtocol.Encode(fits with { Text = fits.Text + "x" }).Count > 1);
    }

    [Fact]
    public void ChunkAssemblerRefusesMalformedChunks()
    {
        // Two halves of a valid message: completing with either refused chunk would yield it.
        var json = JsonSerializer.SerializeToUtf8Bytes(new ClipboardDataMessage(new string('x', 60_000), null, null, null));
        // Only rest exceeds ChunkPayloadBytes, so the oversized case fails on payload size alone,
        // not on count or index.
        var first = json[..20];
        var rest = json[20..];
        Assert.True(rest.Length > ClipboardWireProtocol.ChunkPayloadBytes);
        var half = json.Length / 2;

        var changedCount = new ClipboardChunkAssembler();
        // The second chunk claims three parts after the first claimed two, so it is refused and no
        // message is produced.
        Assert.False(changedCount.TryAdd(new("a", 0, 2, json[..half]), out _));
        Assert.False(changedCount.TryAdd(new("a", 1, 3, json[half..]), out var message));
        Assert.Null(message);

        var badIndex = new ClipboardChunkAssembler();
        // Index 2 of a two-part message and index -1 are both out of range.
        Assert.False(badIndex.TryAdd(new("b", 2, 2, json[half..]), out _));
        Assert.False(badIndex.TryAdd(new("b", -1, 2, json[half..]), out _));

        var oversized = new ClipboardChunkAssembler();
        Assert.False(oversized.TryAdd(new("c", 0, 2, first), out _));
        Assert.False(oversized.TryAdd(new("c", 1, 2, rest), out message));
        Assert.Null(message);
    }

    [Theory]
    [InlineData(1, "\"big0.bin\" exceeds the 1 MB per-file transfer limit.")]
    [InlineData(2, "\"big0.bin\" (and 1 more file) exceeds")]
    [InlineData(3, "\"big0.bin\" (and 2 more files) exceeds")]
    public void WarningNamesTheFirstOversizedFileAndCountsTheRest(int oversized, string expected)
    {
        // The large folder and a file of exactly 1,048,576 bytes don't count; only non-directory
        // entries above the limit do.
        var entries = new List<ClipboardFileEntry> { Entry("folder", true, 5_000_000), Entry("small.txt", false, 1_048_576) };
        entries.AddRange(Enumerable.Range(0, oversized).Select(i => Entry($"big{i}.bin", false, 1_048_577)));

        var warning = ClipboardFileLimits.GetWarning(new ClipboardFilesAvailableMessage("m", entries, 0), 1_048_576);

        Assert.StartsWith(expected, warning);
    }

    [Fact]
    public void NoWarningWhenOnlyDirectoriesOrSmallFilesAreLarge()
    {
        var entries = new List<ClipboardFileEntry> { Entry("folder", true, 5_000_000), Entry("small.txt", false, 1_048_576) };

        // With no file over the limit, GetWarning returns null.
        Assert.Null(ClipboardFileLimits.GetWarning(new ClipboardFilesAvailableMessage("m", entries, 0), 1_048_576));
    }

    private static ClipboardFileEntry Entry(string path, bool directory, long size) =>
        new(path, directory, size, 0, DateTime.UnixEpoch);
}
