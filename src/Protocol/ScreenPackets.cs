namespace RC.Shared.Protocol;

/// <summary>Wire codec declared in a <see cref="ScreenPacketType.ImageRect"/> packet.</summary>
public enum ScreenImageCodec : byte
{
    /// <summary>Image payloads are JPEG.</summary>
    Jpeg = 1,

    /// <summary>Image payloads are lossless PNG.</summary>
    Png = 2,
}

/// <summary>Leading byte of every binary screen packet, identifying its kind.</summary>
public enum ScreenPacketType : byte
{
    /// <summary>Opens a frame.</summary>
    FrameBegin = 1,
    /// <summary>Moves an already-known rectangle from a source position.</summary>
    CopyRect = 2,
    /// <summary>Paints a solid-color rectangle.</summary>
    FillRect = 3,
    /// <summary>Ships a compressed image for one rectangle.</summary>
    ImageRect = 4,
    /// <summary>Ships an indexed-color + run-length rectangle.</summary>
    PaletteRleRect = 5,
    /// <summary>Closes a frame.</summary>
    FrameEnd = 6,
}
