/*
 * Derives a PBKDF2-SHA256 key from the UTF-8 bytes of the password, using the given salt and
 * iteration count. The key is as long as the expected hash and is compared in constant time.
 * VerifyPassword supplies the built-in parameters; MatchesHash takes them as arguments.
 */
using System;
using System.Text;
using System.Security.Cryptography;

namespace MelriDor.Security;

/// <summary>
/// Verifies the management password against a PBKDF2-SHA256 verifier.
/// </summary>
internal static class PasswordVerifier
{
    private const int PasswordIterations = 600_000;
    private static readonly byte[] PasswordSalt =
        Convert.FromBase64String("AAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAA=");
    private static readonly byte[] PasswordHash =
        Convert.FromBase64String("AAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAA=");

    internal static bool VerifyPassword(string password) =>
        MatchesHash(password, PasswordSalt, PasswordHash, PasswordIterations);

    internal static bool MatchesHash(
        string? password,
        byte[] salt,
        byte[] expectedHash,
        int iterations)
    {
        // Null, empty or longer-than-256-character passwords return false before the arguments are
        // checked and before any derivation. This caps the work per attempt and means such input
        // never throws.
        if (string.IsNullOrEmpty(password) || password.Length > 256)
        {
            return false;
        }

        if (salt == null || salt.Length == 0)
        {
            throw new ArgumentException("A password salt is required.", nameof(salt));
        }

        if (expectedHash == null || expectedHash.Length == 0)
        {
            throw new ArgumentException("A password hash is required.", nameof(expectedHash));
        }

        if (iterations < 1)
        {
            throw new ArgumentOutOfRangeException(nameof(iterations));
        }

        byte[] passwordBytes = Encoding.UTF8.GetBytes(password);
        byte[]? candidate = null;
        try
        {
            // Deriving exactly expectedHash.Length bytes makes both arrays the same length, so the
            // comparison depends only on their content.
            candidate = Rfc2898DeriveBytes.Pbkdf2(
                passwordBytes,
                salt,
                iterations,
                HashAlgorithmName.SHA256,
                expectedHash.Length);

            // FixedTimeEquals takes the same time wherever the bytes differ.
            return CryptographicOperations.FixedTimeEquals(candidate, expectedHash);
        }
        finally
        {
            // Runs on both return and exception, wiping the password bytes and the derived key
            // from memory.
            CryptographicOperations.ZeroMemory(passwordBytes);
            if (candidate != null)
            {
                CryptographicOperations.ZeroMemory(candidate);
            }
        }
    }
}
