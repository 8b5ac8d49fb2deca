/*
 * Derives a 32-byte Argon2id hash from a password using fixed cost settings and one salt shared by
 * every call, so VerifyPassword can recompute the same hash and compare it with a stored one.
 */
using System.Security.Cryptography;
using System.Text;
using Konscious.Security.Cryptography;

namespace RC.Shared.Security;

public static class PasswordHashing
{
    private static readonly byte[] Salt = Encoding.UTF8.GetBytes("RC-RemoteControl-Salt-v1");
    private const int DegreeOfParallelism = 2;
    private const int MemorySize = 65536;
    private const int Iterations = 3;
    private const int HashSize = 32;

    public static byte[] HashPassword(string password)
    {
        using var argon2 = new Argon2id(Encoding.UTF8.GetBytes(password))
        {
            Salt = Salt,
            DegreeOfParallelism = DegreeOfParallelism,
            MemorySize = MemorySize,
            Iterations = Iterations
        };
        return argon2.GetBytes(HashSize);
    }

    public static bool VerifyPassword(string password, byte[] storedHash)
    {
        var hash = HashPassword(password);
        // The comparison's timing does not depend on where the bytes differ, and a stored hash of
        // any length other than 32 returns false.
        return CryptographicOperations.FixedTimeEquals(hash, storedHash);
    }
}
