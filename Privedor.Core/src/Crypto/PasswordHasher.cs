/*
 * Derives password hashes with Argon2id and checks a password against a stored hash. Verify must
 * be given the same salt, memory, iteration and parallelism values that were used to hash, or the
 * result never matches. The defaults line up when both sides use them.
 */
using System.Security.Cryptography;
using System.Text;
using Konscious.Security.Cryptography;

namespace Privedor.Core.Crypto;

public static class PasswordHasher
{
    public const int DefaultSaltSize = 16;
    public const int DefaultHashSize = 32;
    /// <summary>
    /// Argon2 memory is given in KiB, so this is 64 MiB per hash.
    /// </summary>
    public const int DefaultMemoryKib = 64 * 1024;
    public const int DefaultIterations = 3;
    public const int DefaultParallelism = 4;

    public static byte[] GenerateSalt(int size = DefaultSaltSize)
        => RandomNumberGenerator.GetBytes(size);

    public static byte[] HashPassword(
        string password,
        ReadOnlySpan<byte> salt,
        int memoryKib = DefaultMemoryKib,
        int iterations = DefaultIterations,
        int parallelism = DefaultParallelism,
        int hashSize = DefaultHashSize)
    {
        var passwordBytes = Encoding.UTF8.GetBytes(password);
        using var hasher = new Argon2id(passwordBytes)
        {
            Salt = salt.ToArray(),
            DegreeOfParallelism = parallelism,
            MemorySize = memoryKib,
            Iterations = iterations
        };
        return hasher.GetBytes(hashSize);
    }

    public static bool Verify(
        string password,
        ReadOnlySpan<byte> salt,
        ReadOnlySpan<byte> expectedHash,
        int memoryKib = DefaultMemoryKib,
        int iterations = DefaultIterations,
        int parallelism = DefaultParallelism)
    {
        // Hashing to the stored hash's length lets hashes of any size be checked. The fixed-time
        // compare takes the same time wherever the bytes first differ.
        var actual = HashPassword(password, salt, memoryKib, iterations, parallelism, expectedHash.Length);
        return CryptographicOperations.FixedTimeEquals(expectedHash, actual);
    }
}
