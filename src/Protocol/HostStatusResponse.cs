namespace RC.Shared.Protocol;

/// <summary>
/// Host online status response.
/// </summary>
public record HostStatusResponse(string[] OnlineIds);
