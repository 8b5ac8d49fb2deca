/*
 * Issues and checks challenge–response logins keyed by a stored password hash. GenerateChallenge
 * packs random bytes and the current Unix time into a base64 string. The peer answers it with
 * ComputeResponse. VerifyResponse decodes the challenge, applies an age limit when a timestamp is
 * present, recomputes the expected HMAC and compares it with the answer in fixed time.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Extensions.Logging;

namespace RC.Shared.Security;

public static class ChallengeAuth
{
    private const int RandomBytesLength = 32;
    private const int TimestampBytesLength = 8;
    /// <summary>
    /// 32 + 8 = 40 bytes, which base64-encodes to 56 characters with no line breaks.
    /// </summary>
    private const int NewChallengeLength = RandomBytesLength + TimestampBytesLength;
    private const int MaxChallengeAgeSeconds = 60;

    public static string GenerateChallenge()
    {
        Span<byte> challenge = stackalloc byte[NewChallengeLength];
        RandomNumberGenerator.Fill(challenge[..RandomBytesLength]);
        long timestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        // The timestamp fills bytes 32 to 39 in little-endian order, matching the read in
        // VerifyResponse.
        BinaryPrimitives.WriteInt64LittleEndian(challenge[RandomBytesLength..], timestamp);
        return Convert.ToBase64String(challenge, Base64FormattingOptions.None);
    }

    public static string ComputeResponse(string challengeBase64, byte[] passwordHash)
    {
        using var hmac = new HMACSHA256(passwordHash);
        // The HMAC runs over the UTF-8 bytes of the base64 text itself, not the decoded challenge,
        // so both sides must use the identical string.
        var challengeBytes = Encoding.UTF8.GetBytes(challengeBase64);
        var responseBytes = hmac.ComputeHash(challengeBytes);
        return Convert.ToBase64String(responseBytes);
    }

    public static bool VerifyResponse(
        string challengeBase64,
        string responseBase64,
        byte[] storedPasswordHash,
        ILogger? logger = null
    )
    {
        byte[] challenge;
        try
        {
            challenge = Convert.FromBase64String(challengeBase64);
        }
        catch (FormatException)
        {
            return false;
        }

        // A 32-byte challenge passes without any age check, because only the 40-byte form carries
        // a timestamp.
        if (challenge.Length == RandomBytesLength)
        {
            logger?.LogWarning(
                "Auth challenge uses legacy 32-byte format (no timestamp). Replay protection not enforced."
            );
        }
        else if (challenge.Length == NewChallengeLength)
        {
            long challengeTimestamp = BinaryPrimitives.ReadInt64LittleEndian(
                challenge.AsSpan(RandomBytesLength)
            );
            long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            long ageSeconds = now - challengeTimestamp;
            // For example, a challenge issued at 1000 and checked at 1061 has an age of 61, which
            // exceeds 60, so it is rejected.
            if (ageSeconds > MaxChallengeAgeSeconds)
            {
                logger?.LogWarning(
                    "Auth challenge rejected: expired ({Age}s old, max {Max}s).",
                    ageSeconds,
                    MaxChallengeAgeSeconds
                );
                return false;
            }
        }
        else
        {
            logger?.LogWarning(
                "Auth challenge has unexpected length ({Len} bytes). Rejecting.",
                challenge.Length
            );
            return false;
        }

        var expectedResponseBase64 = ComputeResponse(challengeBase64, storedPasswordHash);

        // The expected bytes come from ComputeResponse and always decode, so only the caller's
        // response needs the FormatException guard.
        var expectedBytes = Convert.FromBase64String(expectedResponseBase64);
        byte[] actualBytes;
        try
        {
            actualBytes = Convert.FromBase64String(responseBase64);
        }
        catch (FormatException)
        {
            return false;
        }

        // FixedTimeEquals returns false for differing lengths, so a truncated response fails
        // without a separate length check.
        return CryptographicOperations.FixedTimeEquals(expectedBytes, actualBytes);
    }
}
