/*
 * Encrypts and decrypts the settings file with AES-GCM under a 32-byte key, which on macOS is read
 * from the keychain or stored there as a generic password. The base class gets the file path, and
 * this class supplies the byte transforms Protect and Unprotect. The constructor sets the key
 * before LoadSettings runs so that both transforms have it. Each encrypted blob holds a version
 * byte, the nonce, the tag and then the ciphertext.
 */
using AI_CRM.Core.Services;
using System.Buffers.Binary;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;

namespace AI_CRM.Services.Platform.MacOS;

public sealed class MacSecureSettingsService : SecureSettingsServiceBase
{
    internal const string KeychainService = "jp.valvaren.enishi";
    internal const string KeychainAccount = "settings-key";

    private const byte FormatVersion = 1;
    private const int KeySizeBytes = 32;
    private const int NonceSizeBytes = 12;
    private const int TagSizeBytes = 16;

    private readonly byte[] _key;

    public MacSecureSettingsService()
        : this(Path.Combine(AppDataPath.GetDir(), "settings.enc"), null, keychainService: KeychainService, keychainAccount: KeychainAccount)
    {
    }

    /// <summary>
    /// A non-null key skips the keychain. Otherwise the service and account pair chooses the
    /// keychain item.
    /// </summary>
    internal MacSecureSettingsService(
        string settingsFilePath,
        byte[]? key,
        string keychainService = KeychainService,
        string keychainAccount = KeychainAccount) : base(settingsFilePath)
    {
        _key = key ?? LoadOrCreateKey(keychainService, keychainAccount);
        LoadSettings();
    }

    private static byte[] LoadOrCreateKey(string keychainService, string keychainAccount)
    {
        if (OperatingSystem.IsMacOS())
        {
            try
            {
                var existingKey = MacKeychain.TryGetGenericPassword(keychainService, keychainAccount);
                // A stored item of any length other than 32 bytes is not used. Control falls
                // through, and a new key is generated and written under the same service and
                // account.
                if (existingKey is not null && existingKey.Length == KeySizeBytes)
                {
                    return existingKey;
                }
            }
            catch (DllNotFoundException)
            {
                // テスト環境などでSecurity.frameworkが動的解決できない場合は、非永続の一時鍵へフォールバックする。
            }
            catch (EntryPointNotFoundException)
            {
            }
        }

        // This line is also reached off macOS, where the key is never stored, so each instance
        // gets a different key and cannot decrypt a file written by another instance.
        var key = RandomNumberGenerator.GetBytes(KeySizeBytes);
        if (OperatingSystem.IsMacOS())
        {
            try
            {
                MacKeychain.SetGenericPassword(keychainService, keychainAccount, key);
            }
            catch (DllNotFoundException)
            {
            }
            catch (EntryPointNotFoundException)
            {
            }
        }

        return key;
    }

    protected override byte[] Protect(byte[] plainBytes)
    {
        var nonce = RandomNumberGenerator.GetBytes(NonceSizeBytes);
        var tag = new byte[TagSizeBytes];
        var cipherBytes = new byte[plainBytes.Length];

        using (var aesGcm = new AesGcm(_key, TagSizeBytes))
        {
            aesGcm.Encrypt(nonce, plainBytes, cipherBytes, tag);
        }

        // The layout is 1 + 12 + 16 + n bytes. For 100 plaintext bytes the result is 129 bytes,
        // with the nonce at offset 1, the tag at 13 and the ciphertext from 29.
        var encryptedBytes = new byte[1 + NonceSizeBytes + TagSizeBytes + cipherBytes.Length];
        encryptedBytes[0] = FormatVersion;
        nonce.CopyTo(encryptedBytes, 1);
        tag.CopyTo(encryptedBytes, 1 + NonceSizeBytes);
        cipherBytes.CopyTo(encryptedBytes, 1 + NonceSizeBytes + TagSizeBytes);
        return encryptedBytes;
    }

    protected override byte[] Unprotect(byte[] encryptedBytes)
    {
        // Anything shorter than the 29-byte header, or with a different version byte, is rejected
        // before decryption. A header-only blob decrypts to an empty array.
        if (encryptedBytes.Length < 1 + NonceSizeBytes + TagSizeBytes || encryptedBytes[0] != FormatVersion)
        {
            throw new CryptographicException("settings.enc の形式が不正です。");
        }

        var nonce = encryptedBytes.AsSpan(1, NonceSizeBytes);
        var tag = encryptedBytes.AsSpan(1 + NonceSizeBytes, TagSizeBytes);
        var cipherBytes = encryptedBytes.AsSpan(1 + NonceSizeBytes + TagSizeBytes);
        var plainBytes = new byte[cipherBytes.Length];

        using (var aesGcm = new AesGcm(_key, TagSizeBytes))
        {
            // Decrypt verifies the tag and throws a CryptographicException if the key, nonce or
            // data do not match.
            aesGcm.Decrypt(nonce, cipherBytes, tag, plainBytes);
        }

        return plainBytes;
    }
}
