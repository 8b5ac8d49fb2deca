namespace RC.Shared.Protocol;

/// <summary>
/// Client polls host online status.
/// </summary>
public record HostStatusRequest(string[] HostIds);
