namespace RC.Shared.Protocol;

/// <summary>
/// What a TURN provider returned for one mint: the server URLs and the credentials to use with them.
/// </summary>
public record TurnIceServer(string Urls, string Username, string Credential);
