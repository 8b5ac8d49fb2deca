namespace RC.Shared.Protocol;

/// <summary>
/// ICE candidate relay message.
/// </summary>
public record IceCandidateMessage(string Candidate, string SdpMid, int SdpMLineIndex);
