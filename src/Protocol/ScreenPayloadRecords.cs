/*
 * Immutable record types, each a kind of ScreenUpdateOperation, that carry screen-update data as
 * rectangles, a full frame or encoded images.
 */
using System.Collections.Generic;

namespace RC.Shared.Protocol
{
    /// <summary>
    /// The colour fields are ordered blue, green, red.
    /// </summary>
    public sealed record ScreenFillRect(
        int X,
        int Y,
        int Width,
        int Height,
        byte Blue,
        byte Green,
        byte Red) : ScreenUpdateOperation;

    /// <summary>
    /// Record equality compares the SourceX/SourceY origin along with the destination rectangle.
    /// </summary>
    public sealed record ScreenCopyRect(
        int SourceX,
        int SourceY,
        int X,
        int Y,
        int Width,
        int Height) : ScreenUpdateOperation;

    public sealed record ScreenPaletteRleRect(
        int X,
        int Y,
        int Width,
        int Height,
        IReadOnlyList<int> BgrPalette,
        IReadOnlyList<PaletteRun> Runs) : ScreenUpdateOperation;

    /// <summary>
    /// Record equality compares the Pixels array by reference, not by contents.
    /// </summary>
    public sealed record ScreenBgraFrame(
        int Width,
        int Height,
        byte[] Pixels) : ScreenUpdateOperation;

    public sealed record ScreenImageRect(
        int X,
        int Y,
        int Width,
        int Height,
        ScreenImageCodec Codec,
        byte[] Data) : ScreenUpdateOperation;
}
