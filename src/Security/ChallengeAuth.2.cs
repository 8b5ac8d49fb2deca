using Microsoft.Extensions.Logging;
using System.Buffers.Binary;
using System.Security.Cryptography;

namespace RC.Shared.Security;

/// <summary>
/// Challenge-response authentication helpers (shared client/host).
/// The challenge includes a random nonce + Unix timestamp; Verify rejects
/// stale challenges (>60 s old) to limit the replay window, even without
/// a full nonce-cache database.
/// </summary>
public static class ChallengeAuth {
  private const int RandomBytesLength = 32;
  private const int TimestampBytesLength = 8;
  private const int NewChallengeLength = RandomBytesLength + TimestampBytesLength; // 40
  private const int MaxChallengeAgeSeconds = 60;

  public static string GenerateChallenge() {
    Span<byte> challenge = stackalloc byte[NewChallengeLength];
    RandomNumberGenerator.Fill(challenge[..RandomBytesLength]);
    var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
    BinaryPrimitives.WriteInt64LittleEndian(challenge[RandomBytesLength..], now);
    return Convert.ToBase64String(challenge);
  }

  public static string ComputeResponse(string challengeBase64, byte[] passwordHash) {
    using var hmac = new HMACSHA256(passwordHash);
    var challengeBytes = System.Text.Encoding.UTF8.GetBytes(challengeBase64);
    var responseBytes = hmac.ComputeHash(challengeBytes);
    return Convert.ToBase64String(responseBytes);
  }

  public static bool VerifyResponse(string challengeBase64, string responseBase64,
    byte[] storedPasswordHash, ILogger? logger = null) {
    byte[] challengeBytes;
    try { challengeBytes = Convert.FromBase64String(challengeBase64); }
    catch (FormatException) { return false; }

    if (challengeBytes.Length == RandomBytesLength) {
      if (logger != null)
        logger.LogWarning("Auth challenge uses legacy 32-byte format (no timestamp). Replay protection not enforced.");
    }
    else if (challengeBytes.Length == NewChallengeLength) {
      var ts = BinaryPrimitives.ReadInt64LittleEndian(challengeBytes.AsSpan(RandomBytesLength));
      var age = DateTimeOffset.UtcNow.ToUnixTimeSeconds() - ts;
      if (age > MaxChallengeAgeSeconds) {
        if (logger != null)
          logger.LogWarning("Auth challenge rejected: expired ({Age}s old, max {Max}s).", age, MaxChallengeAgeSeconds);
        return false;
      }
    }
    else {
      if (logger != null)
        logger.LogWarning("Auth challenge has unexpected length ({Len} bytes). Rejecting.", challengeBytes.Length);
      return false;
    }

    var expectedResponse = ComputeResponse(challengeBase64, storedPasswordHash);
    var expected = Convert.FromBase64String(expectedResponse);
    var actual = Convert.FromBase64String(responseBase64);
    return CryptographicOperations.FixedTimeEquals(expected, actual);
  }
}
