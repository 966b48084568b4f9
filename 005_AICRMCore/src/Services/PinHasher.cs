/*
 * Hashes lock PINs with PBKDF2-SHA256 and a random salt, and checks a PIN by deriving again with
 * the stored salt and comparing bytes in fixed time.
 */
using System.Security.Cryptography;

namespace AI_CRM.Core.Services;

/// <summary>
/// 名刺機能ロック用 PIN の PBKDF2-SHA256 ハッシュ化（平文保存禁止）。
/// 検証は分岐を持つ文字列比較ではなく固定時間比較（CryptographicOperations.FixedTimeEquals）で行う。
/// </summary>
public static class PinHasher
{
    /// <summary>
    /// The iteration count is not stored with the hash, so changing it makes every existing hash
    /// fail Verify.
    /// </summary>
    private const int Iterations = 100_000;
    private const int SaltSize = 16;
    private const int HashSize = 32;

    /// <summary>PIN から (ハッシュ, ソルト) を生成する。両方 Base64 で返す。</summary>
    public static (string Hash, string Salt) Hash(string pin)
    {
        ArgumentException.ThrowIfNullOrEmpty(pin);

        // A fresh salt on every call means hashing the same PIN twice gives different pairs; both
        // strings must be saved together.
        var salt = RandomNumberGenerator.GetBytes(SaltSize);
        var hash = Rfc2898DeriveBytes.Pbkdf2(
            pin,
            salt,
            Iterations,
            HashAlgorithmName.SHA256,
            HashSize);

        return (Convert.ToBase64String(hash), Convert.ToBase64String(salt));
    }

    /// <summary>平文 PIN が (ハッシュ, ソルト) と一致するかを固定時間比較で検証する。</summary>
    public static bool Verify(string pin, string hash, string salt)
    {
        if (string.IsNullOrEmpty(pin) || string.IsNullOrEmpty(hash) || string.IsNullOrEmpty(salt))
            return false;

        byte[] expectedHash;
        byte[] saltBytes;
        try
        {
            expectedHash = Convert.FromBase64String(hash);
            saltBytes = Convert.FromBase64String(salt);
        }
        catch (FormatException)
        {
            // Malformed Base64 returns false instead of throwing, the same as a wrong PIN.
            return false;
        }

        // The output length comes from the stored hash, so the comparison always has equal
        // lengths.
        var computed = Rfc2898DeriveBytes.Pbkdf2(
            pin,
            saltBytes,
            Iterations,
            HashAlgorithmName.SHA256,
            expectedHash.Length);

        return CryptographicOperations.FixedTimeEquals(expectedHash, computed);
    }
}
