namespace RC.Shared.Protocol;

public readonly record struct PaletteRun(ushort Length, byte PaletteIndex);

/// <summary>One screen picture delivered as an ordered sequence of
/// copy/fill/palette/image operations.</summary>
public sealed record ScreenUpdateFrame(int Sequence, int ScreenWidth, int ScreenHeight,
    IReadOnlyList<ScreenUpdateOperation> Operations);

public abstract record ScreenUpdateOperation;
