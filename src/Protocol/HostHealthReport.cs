namespace RC.Shared.Protocol;

/// <summary>
/// Snapshot of host system health.
/// All fields except CapturedAt are optional.
/// </summary>
public record HostHealthReport(
    double? CpuPercent,
    long? MemoryUsedBytes,
    long? MemoryTotalBytes,
    long? DiskFreeBytes,
    long? DiskTotalBytes,
    long? UptimeSeconds,
    bool? PendingReboot,
    DateTimeOffset CapturedAt);
