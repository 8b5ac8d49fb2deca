namespace RC.Shared.Protocol;

/// <summary>
/// One monitor (display) the host can capture.
/// </summary>
/// <param name="Index">Zero-based position of this monitor in the host's
/// monitor list. This is the value a <see cref="MonitorSelectMessage"/>
/// references.</param>
/// <param name="Name">Human-readable display name. Shown in the client's selector.</param>
/// <param name="Width">Monitor width in pixels.</param>
/// <param name="Height">Monitor height in pixels.</param>
public record MonitorInfo(
    int Index,
    string Name,
    int Width,
    int Height);

/// <summary>
/// Host → client: the list of monitors currently available for
/// remote control, plus which one the host is presently streaming.
/// </summary>
/// <param name="Monitors">All monitors the host can capture.</param>
/// <param name="ActiveIndex">The <see cref="MonitorInfo.Index"/> currently
/// being streamed.</param>
public record MonitorListMessage(
    List<MonitorInfo> Monitors,
    int ActiveIndex);

/// <summary>
/// Client → host: switch the captured/streamed monitor to the one
/// at the given index.
/// </summary>
/// <param name="MonitorIndex">The <see cref="MonitorInfo.Index"/> the host
/// should start streaming, taken from the most recent
/// <see cref="MonitorListMessage"/>.</param>
public record MonitorSelectMessage(
    int MonitorIndex);
