using System.Text;
using System.Security.Cryptography;
using Konscious.Security.Cryptography;

namespace RC.Shared.Security;

/// <summary>
/// Password hashing using Argon2id.
/// </summary>
public static class PasswordHashing
{
    private static readonly byte[] Salt = Encoding.UTF8.GetBytes("RC-RemoteControl-Salt-v1");
    private const int DegreeOfParallelism = 2;
    private const int MemorySize = 65536; // 64 MiB
    private const int Iterations = 3;
    private const int HashSize = 32; // 256-bit

    // Hashes a password using Argon2id.
    public static byte[] HashPassword(string password) {
        var argon2 = new Argon2id(Encoding.UTF8.GetBytes(password));
        argon2.Salt = Salt;
        argon2.DegreeOfParallelism = DegreeOfParallelism;
        argon2.MemorySize = MemorySize;
        argon2.Iterations = Iterations;
        using (argon2)
        {
            return argon2.GetBytes(HashSize);
        }
    }

    // Verifies a password against a stored hash in constant time.
    public static bool VerifyPassword(string password, byte[] storedHash) {
        var computedHash = HashPassword(password);
        return CryptographicOperations.FixedTimeEquals(computedHash, storedHash);
    }
}
