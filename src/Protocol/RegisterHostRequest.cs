namespace RC.Shared.Protocol;

/// <summary>
/// Host → Server: Register or re-register a host agent.
/// </summary>
public record RegisterHostRequest(
    string MachineFingerprint,
    string? HostVersion = null,
    string? OsVersion = null,
    string? MachineName = null,
    string? RefreshToken = null);
