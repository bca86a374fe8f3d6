using System;
using System.Security.Cryptography;
using System.Text;

namespace ObriDex.Helper;

/// <summary>
/// Secure PIN storage as a salted slow hash with a self-describing,
/// versioned format.
///
/// Format (single-line):
///   pbkdf2-sha256$&lt;iterations&gt;$&lt;base64 salt&gt;$&lt;base64 hash&gt;
///
/// Verification uses a constant-time comparison of the derived and stored hashes.
///
/// Pure: no I/O, no config.
/// </summary>
public static class PinHasher
{
    private const string Prefix = "pbkdf2-sha256";
    // 600k iterations of PBKDF2-SHA256.
    private const int Iterations = 600_000;
    private const int SaltSize = 16;   // 128-bit, per-user
    private const int KeySize = 32;    // 256-bit derived key

    /// <summary>Hash a plaintext PIN into the stored format.</summary>
    public static string Hash(string pin)
    {
        if (pin == null) throw new ArgumentNullException(nameof(pin));
        byte[] salt = RandomNumberGenerator.GetBytes(SaltSize);
        byte[] derived = Rfc2898DeriveBytes.Pbkdf2(
            Encoding.UTF8.GetBytes(pin), salt, Iterations, HashAlgorithmName.SHA256, KeySize);
        return $"{Prefix}${Iterations}${Convert.ToBase64String(salt)}${Convert.ToBase64String(derived)}";
    }

    /// <summary>
    /// Constant-time verify. Returns false on ANY malformed record (wrong
    /// prefix, bad iteration count, bad base64) — never throws.
    /// </summary>
    public static bool Verify(string pin, string? record)
    {
        if (pin == null || string.IsNullOrEmpty(record)) return false;

        // 4 fields: prefix, iterations, salt, hash.
        string[] parts = record.Split('$');
        if (parts.Length != 4 || parts[0] != Prefix) return false;

        if (!int.TryParse(parts[1], out int iterations) || iterations < 10_000 || iterations > 1_000_000)
            return false;

        byte[] salt, expected;
        try
        {
            salt = Convert.FromBase64String(parts[2]);
            expected = Convert.FromBase64String(parts[3]);
        }
        catch (FormatException)
        {
            return false;
        }
        if (salt.Length == 0 || expected.Length == 0) return false;

        byte[] derived = Rfc2898DeriveBytes.Pbkdf2(
            Encoding.UTF8.GetBytes(pin), salt, iterations, HashAlgorithmName.SHA256, expected.Length);
        return CryptographicOperations.FixedTimeEquals(derived, expected);
    }

    /// <summary>
    /// True when <paramref name="value"/> looks like a PinHasher record
    /// rather than a plaintext PIN.
    /// </summary>
    public static bool LooksHashed(string? value) =>
        !string.IsNullOrEmpty(value) && value!.StartsWith($"{Prefix}$", StringComparison.Ordinal);
}
