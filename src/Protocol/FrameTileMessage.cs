namespace RC.Shared.Protocol;

/// <summary>Host → client: encoded video data for one or more tiles.</summary>
/// <param name="X">Column index of the first tile in this message.</param>
/// <param name="Y">Row index of the first tile in this message.</param>
/// <param name="ScreenW">Full screen width in pixels.</param>
/// <param name="ScreenH">Full screen height in pixels.</param>
/// <param name="Data">Encoded tile data.</param>
public record FrameTileMessage(int X, int Y, int ScreenW, int ScreenH, byte[] Data);

/// <summary>
/// Client → host: acknowledges that a received <see cref="FrameTileMessage"/> has been
/// handled.
/// </summary>
public record FrameAckMessage(int Sequence = 0);
