namespace RC.Shared.Protocol;

/// <summary>
/// Host → client: the cursor image the remote machine now shows (arrow, I-beam,
/// hand, resize handles…). It carries only an identifier — <see cref="CursorType"/> —
/// never pixel data, so both ends must already share the same cursor image set.
/// </summary>
public record CursorChangeMessage(CursorType Cursor);
