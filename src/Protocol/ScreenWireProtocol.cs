/*
 * Builds and parses the binary screen-update packets. Each packet starts with an 8-byte header:
 * the bytes 'R' and 'C', the version byte, a packet-type byte, and a little-endian 32-bit sequence
 * number. The fields after the header are little-endian int32s or single bytes at fixed offsets,
 * and rectangle packets keep x, y, width and height at offsets 8, 12, 16 and 20. Each writer
 * allocates an array of the exact packet size through CreateHeader and then fills it in place.
 * ParseOperation checks the header through TryReadHeader and then picks a record type by packet
 * type and length, while FrameBegin packets are read by ParseFrameBegin instead.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;

namespace RC.Shared.Protocol;

public static class ScreenWireProtocol {
    public const byte Version = 2;
    public const int CommonHeaderBytes = 8;
    /// <summary>
    /// The image header is 8 header bytes, 16 rectangle bytes and a codec byte at offset 24; the
    /// encoded image starts right after it.
    /// </summary>
    public const int ImageHeaderBytes = 25;

    public static bool IsScreenPacket(ReadOnlySpan<byte> packet) =>
        packet.Length >= CommonHeaderBytes && packet[0] == (byte)'R' && packet[1] == (byte)'C' && packet[2] == Version;

    public static bool TryReadHeader(ReadOnlySpan<byte> packet, out ScreenPacketType type, out int sequence) {
        type = 0;
        sequence = 0;
        if (!IsScreenPacket(packet)) return false;
        type = (ScreenPacketType)packet[3];
        sequence = BinaryPrimitives.ReadInt32LittleEndian(packet.Slice(4, 4));
        // An unknown type byte gives false, but type and sequence are still set from the packet.
        return Enum.IsDefined(type);
    }

    public static byte[] FrameBegin(int sequence, int screenWidth, int screenHeight) {
        byte[] packet = CreateHeader(ScreenPacketType.FrameBegin, sequence, 16);
        WriteInt(packet, 8, screenWidth); WriteInt(packet, 12, screenHeight); return packet;
    }

    public static byte[] FrameEnd(int sequence) => CreateHeader(ScreenPacketType.FrameEnd, sequence, CommonHeaderBytes);

    public static byte[] CopyRect(int sequence, int sourceX, int sourceY, int destinationX,
        int destinationY, int width, int height) {
        byte[] packet = CreateHeader(ScreenPacketType.CopyRect, sequence, 32);
        WriteInt(packet, 8, sourceX); WriteInt(packet, 12, sourceY);
        WriteInt(packet, 16, destinationX); WriteInt(packet, 20, destinationY);
        WriteInt(packet, 24, width); WriteInt(packet, 28, height);
        return packet;
    }

    public static byte[] FillRect(int sequence, int x, int y, int width, int height,
        byte blue, byte green, byte red) {
        // The size 27 is 24 bytes of header and rectangle plus three color bytes stored blue,
        // green, red.
        byte[] packet = CreateHeader(ScreenPacketType.FillRect, sequence, 27);
        WriteRect(packet, x, y, width, height);
        packet[24] = blue; packet[25] = green; packet[26] = red;
        return packet;
    }

    public static byte[] ImageRect(int sequence, int x, int y, int width, int height,
        ScreenImageCodec codec, ReadOnlySpan<byte> encodedImage) {
        byte[] packet = CreateHeader(ScreenPacketType.ImageRect, sequence, ImageHeaderBytes + encodedImage.Length);
        WriteRect(packet, x, y, width, height);
        packet[24] = (byte)codec;
        encodedImage.CopyTo(packet.AsSpan(ImageHeaderBytes));
        return packet;
    }

    public static byte[] PaletteRleRect(int sequence, int x, int y, int width, int height,
        IReadOnlyList<int> bgrPalette, IReadOnlyList<PaletteRun> runs) {
        if (bgrPalette.Count is < 2 or > 256) throw new ArgumentOutOfRangeException(nameof(bgrPalette));
        // Layout: a uint16 palette count at 24, 3 bytes per color, then 3 bytes per run. For
        // example, 2 colors and 4 runs give 26 + 6 + 12 = 44 bytes.
        int size = 26 + bgrPalette.Count * 3 + runs.Count * 3;
        byte[] packet = CreateHeader(ScreenPacketType.PaletteRleRect, sequence, size);
        WriteRect(packet, x, y, width, height);
        BinaryPrimitives.WriteUInt16LittleEndian(packet.AsSpan(24, 2), (ushort)bgrPalette.Count);
        int offset = 26;
        foreach (int rgb in bgrPalette) {
            // Each color goes in low byte first and its top byte is dropped, so 0x00112233 is
            // written as 33 22 11.
            packet[offset++] = (byte)rgb; packet[offset++] = (byte)(rgb >> 8); packet[offset++] = (byte)(rgb >> 16);
        }
        foreach (PaletteRun run in runs) {
            // Runs are written as given, and ParsePaletteRect rejects a run whose length is zero
            // or whose index is not below the palette count.
            BinaryPrimitives.WriteUInt16LittleEndian(packet.AsSpan(offset, 2), run.Length);
            packet[offset + 2] = run.PaletteIndex; offset += 3;
        }
        return packet;
    }

    public static ScreenUpdateOperation ParseOperation(ReadOnlySpan<byte> packet) {
        // The sequence number is not used here, because only the type and the packet length pick
        // the record.
        if (!TryReadHeader(packet, out ScreenPacketType type, out _)) throw new InvalidDataException("Invalid screen packet header.");
        // CopyRect and FillRect must match their exact sizes, and ImageRect must carry at least
        // one image byte. PaletteRleRect checks its own lengths, and any other type, FrameBegin
        // and FrameEnd included, reaches the default arm and throws.
        return type switch {
            ScreenPacketType.CopyRect when packet.Length == 32 => new ScreenCopyRect(
                ReadInt(packet, 8), ReadInt(packet, 12), ReadInt(packet, 16), ReadInt(packet, 20), ReadInt(packet, 24), ReadInt(packet, 28)),
            ScreenPacketType.FillRect when packet.Length == 27 => new ScreenFillRect(
                ReadInt(packet, 8), ReadInt(packet, 12), ReadInt(packet, 16), ReadInt(packet, 20), packet[24], packet[25], packet[26]),
            ScreenPacketType.ImageRect when packet.Length > ImageHeaderBytes => new ScreenImageRect(
                ReadInt(packet, 8), ReadInt(packet, 12), ReadInt(packet, 16), ReadInt(packet, 20), (ScreenImageCodec)packet[24], packet[ImageHeaderBytes..].ToArray()),
            ScreenPacketType.PaletteRleRect => ParsePaletteRect(packet),
            _ => throw new InvalidDataException($"Invalid {type} screen packet length {packet.Length}.")
        };
    }

    public static (int Width, int Height) ParseFrameBegin(ReadOnlySpan<byte> packet) {
        // Only the length is checked here, so callers identify the type first, for example with
        // TryReadHeader.
        if (packet.Length != 16) throw new InvalidDataException("Invalid FrameBegin packet.");
        return (ReadInt(packet, 8), ReadInt(packet, 12));
    }

    private static ScreenPaletteRleRect ParsePaletteRect(ReadOnlySpan<byte> packet) {
        // Thirty-two bytes is the smallest legal packet: 26 bytes of header, rectangle and count,
        // plus a two-color palette with no runs.
        if (packet.Length < 32) throw new InvalidDataException("Invalid palette rectangle.");
        int count = BinaryPrimitives.ReadUInt16LittleEndian(packet.Slice(24, 2));
        // With at most 256 colors, count * 3 is at most 768, so the size check cannot overflow.
        if (count is < 2 or > 256 || packet.Length < 26 + count * 3) throw new InvalidDataException("Invalid palette size.");
        var palette = new int[count]; int offset = 26;
        // Colors are rebuilt low byte first, the reverse of how PaletteRleRect writes them.
        for (int i = 0; i < count; i++) { palette[i] = packet[offset] | (packet[offset + 1] << 8) | (packet[offset + 2] << 16); offset += 3; }
        // Whatever follows the palette must be whole 3-byte runs; in a 44-byte packet with 2
        // colors, offset is 32 and the 12 bytes left give 4 runs.
        if ((packet.Length - offset) % 3 != 0) throw new InvalidDataException("Invalid palette run data.");
        var runs = new PaletteRun[(packet.Length - offset) / 3];
        for (int i = 0; i < runs.Length; i++) {
            ushort length = BinaryPrimitives.ReadUInt16LittleEndian(packet.Slice(offset, 2));
            byte index = packet[offset + 2];
            if (length == 0 || index >= count) throw new InvalidDataException("Invalid palette run.");
            runs[i] = new PaletteRun(length, index); offset += 3;
        }
        return new ScreenPaletteRleRect(ReadInt(packet, 8), ReadInt(packet, 12), ReadInt(packet, 16), ReadInt(packet, 20), palette, runs);
    }

    private static byte[] CreateHeader(ScreenPacketType type, int sequence, int size) {
        // The new array is zero-filled, and size must be at least 8 or writing the sequence
        // throws.
        byte[] packet = new byte[size];
        packet[0] = (byte)'R'; packet[1] = (byte)'C'; packet[2] = Version; packet[3] = (byte)type;
        WriteInt(packet, 4, sequence); return packet;
    }
    private static void WriteRect(byte[] packet, int x, int y, int width, int height) {
        WriteInt(packet, 8, x); WriteInt(packet, 12, y); WriteInt(packet, 16, width); WriteInt(packet, 20, height);
    }
    private static void WriteInt(byte[] packet, int offset, int value) => BinaryPrimitives.WriteInt32LittleEndian(packet.AsSpan(offset, 4), value);
    private static int ReadInt(ReadOnlySpan<byte> packet, int offset) => BinaryPrimitives.ReadInt32LittleEndian(packet.Slice(offset, 4));
}
