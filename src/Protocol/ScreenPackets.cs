namespace RC.Shared.Protocol;

/// <summary>
/// Codes start at 1, so a zero byte matches no member.
/// </summary>
public enum ScreenImageCodec : byte
{
    Jpeg = 1,
    Png  = 2,
}

public enum ScreenPacketType : byte
{
    /// <summary>
    /// A zero byte matches no packet type.
    /// </summary>
    FrameBegin = 1,
    CopyRect = 2,
    FillRect = 3,
    ImageRect = 4,
    PaletteRleRect = 5,
    FrameEnd = 6,
}
