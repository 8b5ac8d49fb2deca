namespace RC.Shared.Protocol;

/// <summary>
/// Host → Server: Periodic heartbeat. Includes the current
/// HostVersion, OsVersion, and MachineName, plus an optional health report.
/// </summary>
public record HeartbeatRequest(
    string UniqueId,
    string RefreshToken,
    string? HostVersion = null,
    string? OsVersion = null,
    string? MachineName = null,
    HostHealthReport? Health = null);
