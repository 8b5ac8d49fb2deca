namespace RC.Shared.Protocol;

public readonly record struct PaletteRun(ushort Length, byte PaletteIndex);

/// <summary>One screen picture delivered as an ordered sequence of
/// copy/fill/palette/image operations.</summary>
public sealed record ScreenUpdateFrame(int Sequence, int ScreenWidth, int ScreenHeight,
    IReadOnlyList<ScreenUpdateOperation> Operations);

public abstract record ScreenUpdateOperation;

/// <summary>
/// Every packet starts with an 8-byte header: 'R', 'C', Version, the packet type, then the
/// sequence. All integers are little-endian int32 unless stated otherwise.
/// </summary>
public static class ScreenWireProtocol
{
    public const byte Version = 2;
    public const int CommonHeaderBytes = 8;
    /// <summary>
    /// 8 header bytes, 16 rectangle bytes (x, y, width, height) and 1 codec byte. The encoded image
    /// follows.
    /// </summary>
    public const int ImageHeaderBytes = 25;

    /// <summary>
    /// Only the current Version matches. A packet of any other version is not treated as a screen
    /// packet.
    /// </summary>
    public static bool IsScreenPacket(ReadOnlySpan<byte> packet)
        => packet.Length >= CommonHeaderBytes && packet[0] == 'R' && packet[1] == 'C' && packet[2] == Version;

    public static bool TryReadHeader(ReadOnlySpan<byte> packet, out ScreenPacketType type, out int sequence)
    {
        type = default;
        sequence = 0;
        if (!IsScreenPacket(packet)) return false;
        type = (ScreenPacketType)packet[3];
        sequence = System.Buffers.Binary.BinaryPrimitives.ReadInt32LittleEndian(packet[4..8]);
        // The outputs are already filled in when an unknown type makes this return false.
        return Enum.IsDefined(type);
    }

    public static byte[] FrameBegin(int sequence, int screenWidth, int screenHeight)
    {
        // The 8-byte header plus width and height gives 16 bytes.
        var packet = CreateHeader(ScreenPacketType.FrameBegin, sequence, 16);
        WriteInt(packet, 8, screenWidth);
        WriteInt(packet, 12, screenHeight);
        return packet;
    }

    public static byte[] FrameEnd(int sequence) => CreateHeader(ScreenPacketType.FrameEnd, sequence, 8);

    public static byte[] CopyRect(int sequence, int sourceX, int sourceY, int destinationX, int destinationY, int width, int height)
    {
        // The 8-byte header plus six int32 fields gives 32 bytes.
        var packet = CreateHeader(ScreenPacketType.CopyRect, sequence, 32);
        WriteInt(packet, 8, sourceX);
        WriteInt(packet, 12, sourceY);
        WriteInt(packet, 16, destinationX);
        WriteInt(packet, 20, destinationY);
        WriteInt(packet, 24, width);
        WriteInt(packet, 28, height);
        return packet;
    }

    public static byte[] FillRect(int sequence, int x, int y, int width, int height, byte blue, byte green, byte red)
    {
        // 24 bytes of header and rectangle, then one byte each for blue, green and red.
        var packet = CreateHeader(ScreenPacketType.FillRect, sequence, 27);
        WriteRect(packet, x, y, width, height);
        packet[24] = blue;
        packet[25] = green;
        packet[26] = red;
        return packet;
    }

    public static byte[] ImageRect(int sequence, int x, int y, int width, int height,
        ScreenImageCodec codec, ReadOnlySpan<byte> encodedImage)
    {
        var packet = CreateHeader(ScreenPacketType.ImageRect, sequence, ImageHeaderBytes + encodedImage.Length);
        WriteRect(packet, x, y, width, height);
        packet[24] = (byte)codec;
        encodedImage.CopyTo(packet.AsSpan(ImageHeaderBytes));
        return packet;
    }

    public static byte[] PaletteRleRect(int sequence, int x, int y, int width, int height,
        IReadOnlyList<int> bgrPalette, IReadOnlyList<PaletteRun> runs)
    {
        // The count is written as a uint16 and indices as a byte, so 256 is the ceiling.
        // ParsePaletteRect enforces the same 2 to 256 range.
        if (bgrPalette.Count is < 2 or > 256) throw new ArgumentOutOfRangeException(nameof(bgrPalette));
        // The layout is 24 bytes of header and rectangle, a 2-byte colour count, 3 bytes per
        // colour and 3 bytes per run. For example, 4 colours and 10 runs give 26 + 12 + 30 = 68
        // bytes.
        var size = 26 + bgrPalette.Count * 3 + runs.Count * 3;
        var packet = CreateHeader(ScreenPacketType.PaletteRleRect, sequence, size);
        WriteRect(packet, x, y, width, height);
        System.Buffers.Binary.BinaryPrimitives.WriteUInt16LittleEndian(packet.AsSpan(24, 2), (ushort)bgrPalette.Count);
        var offset = 26;
        foreach (var colour in bgrPalette)
        {
            // The three low bytes are written low byte first. Anything above bit 23 is dropped.
            packet[offset++] = (byte)colour;
            packet[offset++] = (byte)(colour >> 8);
            packet[offset++] = (byte)(colour >> 16);
        }
        foreach (var run in runs)
        {
            System.Buffers.Binary.BinaryPrimitives.WriteUInt16LittleEndian(packet.AsSpan(offset, 2), run.Length);
            packet[offset + 2] = run.PaletteIndex;
            offset += 3;
        }
        return packet;
    }

    public static ScreenUpdateOperation ParseOperation(ReadOnlySpan<byte> packet)
    {
        if (!TryReadHeader(packet, out var type, out _))
            throw new InvalidDataException("Invalid screen packet header.");
        // Each type must have its exact fixed length, and an image needs at least one payload
        // byte. Wrong lengths, and FrameBegin or FrameEnd packets, fall through to the throwing
        // default.
        return type switch
        {
            ScreenPacketType.CopyRect when packet.Length == 32 => new ScreenCopyRect(
                ReadInt(packet, 8), ReadInt(packet, 12), ReadInt(packet, 16),
                ReadInt(packet, 20), ReadInt(packet, 24), ReadInt(packet, 28)),
            ScreenPacketType.FillRect when packet.Length == 27 => new ScreenFillRect(
                ReadInt(packet, 8), ReadInt(packet, 12), ReadInt(packet, 16), ReadInt(packet, 20),
                packet[24], packet[25], packet[26]),
            ScreenPacketType.ImageRect when packet.Length > ImageHeaderBytes => new ScreenImageRect(
                ReadInt(packet, 8), ReadInt(packet, 12), ReadInt(packet, 16), ReadInt(packet, 20),
                (ScreenImageCodec)packet[24], packet[ImageHeaderBytes..].ToArray()),
            ScreenPacketType.PaletteRleRect => ParsePaletteRect(packet),
            _ => throw new InvalidDataException($"Invalid {type} screen packet length {packet.Length}."),
        };
    }

    public static (int ScreenWidth, int ScreenHeight) ParseFrameBegin(ReadOnlySpan<byte> packet)
    {
        if (packet.Length != 16) throw new InvalidDataException("Invalid FrameBegin packet.");
        return (ReadInt(packet, 8), ReadInt(packet, 12));
    }

    private static ScreenPaletteRleRect ParsePaletteRect(ReadOnlySpan<byte> packet)
    {
        // 32 is 26 plus two colours, the smallest valid palette with no runs.
        if (packet.Length < 32) throw new InvalidDataException("Invalid palette rectangle.");
        var count = System.Buffers.Binary.BinaryPrimitives.ReadUInt16LittleEndian(packet.Slice(24, 2));
        if (count is < 2 or > 256 || packet.Length < 26 + count * 3)
            throw new InvalidDataException("Invalid palette size.");
        var palette = new int[count];
        var offset = 26;
        for (var index = 0; index < count; index++, offset += 3)
            palette[index] = packet[offset] | packet[offset + 1] << 8 | packet[offset + 2] << 16;
        // Everything after the palette must form whole 3-byte runs. Leftover bytes are rejected,
        // not ignored.
        if ((packet.Length - offset) % 3 != 0) throw new InvalidDataException("Invalid palette run data.");
        var runs = new PaletteRun[(packet.Length - offset) / 3];
        for (var index = 0; index < runs.Length; index++, offset += 3)
        {
            var length = System.Buffers.Binary.BinaryPrimitives.ReadUInt16LittleEndian(packet.Slice(offset, 2));
            var paletteIndex = packet[offset + 2];
            // Zero-length runs and indices outside the palette are rejected. Run totals are not
            // compared with the rectangle area here.
            if (length == 0 || paletteIndex >= count) throw new InvalidDataException("Invalid palette run.");
            runs[index] = new PaletteRun(length, paletteIndex);
        }
        return new ScreenPaletteRleRect(ReadInt(packet, 8), ReadInt(packet, 12),
            ReadInt(packet, 16), ReadInt(packet, 20), palette, runs);
    }

    private static byte[] CreateHeader(ScreenPacketType type, int sequence, int size)
    {
        var packet = new byte[size];
        packet[0] = (byte)'R';
        packet[1] = (byte)'C';
        packet[2] = Version;
        packet[3] = (byte)type;
        WriteInt(packet, 4, sequence);
        return packet;
    }

    private static void WriteRect(byte[] packet, int x, int y, int width, int height)
    {
        WriteInt(packet, 8, x);
        WriteInt(packet, 12, y);
        WriteInt(packet, 16, width);
        WriteInt(packet, 20, height);
    }

    private static void WriteInt(byte[] packet, int offset, int value)
        => System.Buffers.Binary.BinaryPrimitives.WriteInt32LittleEndian(packet.AsSpan(offset, 4), value);

    private static int ReadInt(ReadOnlySpan<byte> packet, int offset)
        => System.Buffers.Binary.BinaryPrimitives.ReadInt32LittleEndian(packet.Slice(offset, 4));
}
