/*
 * Signaling records for connecting to a host, challenge-response authentication with Base64
 * payloads, and SDP exchange.
 */
namespace RC.Shared.Protocol;

public record ConnectionRequestMessage(string HostId);
public record AuthChallengeMessage(string ChallengeBase64);
public record AuthResponseMessage(string ResponseBase64);
public record AuthResultMessage(bool Success, string? ErrorMessage = null);
public record SdpMessage(string Type, string Sdp);
