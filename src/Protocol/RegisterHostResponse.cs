namespace RC.Shared.Protocol;

/// <summary>
/// Server → Host: Registration result.
/// </summary>
public record RegisterHostResponse(string UniqueId, string RefreshToken);
