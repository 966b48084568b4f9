/*
 * Linux settings: settings.enc in the app-data folder, encrypted with AES-GCM in the same layout as
 * the macOS file (version byte, 12-byte nonce, 16-byte tag, ciphertext). The 32-byte key lives in
 * settings.key beside it, created once with owner-only rights (0600). A lost key leaves the old
 * file undecryptable, and the base class then starts with empty settings.
 */
using System.Runtime.Versioning;
using System.Security.Cryptography;
using AI_CRM.Core.Services;

namespace AI_CRM.Services.Platform.Linux;

/// <summary>Linux 用のセキュア設定（AES-GCM、鍵は所有者だけが読めるファイル）。</summary>
[SupportedOSPlatform("linux")]
public sealed class LinuxSecureSettingsService : SecureSettingsServiceBase
{
    private const byte FormatVersion = 1;
    private const int KeySizeBytes = 32;
    private const int NonceSizeBytes = 12;
    private const int TagSizeBytes = 16;

    private readonly byte[] _key;

    public LinuxSecureSettingsService()
        : this(Path.Combine(AppDataPath.GetDir(), "settings.enc"), Path.Combine(AppDataPath.GetDir(), "settings.key"))
    {
    }

    internal LinuxSecureSettingsService(string settingsFilePath, string keyFilePath) : base(settingsFilePath)
    {
        _key = LoadOrCreateKey(keyFilePath);
        LoadSettings();
    }

    private static byte[] LoadOrCreateKey(string keyFilePath)
    {
        if (File.Exists(keyFilePath))
        {
            var existing = File.ReadAllBytes(keyFilePath);
            if (existing.Length == KeySizeBytes) return existing;
        }

        var key = RandomNumberGenerator.GetBytes(KeySizeBytes);
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(keyFilePath))!);
        using (var stream = new FileStream(keyFilePath, new FileStreamOptions
        {
            Mode = FileMode.Create,
            Access = FileAccess.Write,
            UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite,
        }))
        {
            stream.Write(key);
        }
        // UnixCreateMode applies only to a new file; an existing one of the wrong length is narrowed here.
        File.SetUnixFileMode(keyFilePath, UnixFileMode.UserRead | UnixFileMode.UserWrite);
        return key;
    }

    protected override byte[] Protect(byte[] plainBytes)
    {
        var result = new byte[1 + NonceSizeBytes + TagSizeBytes + plainBytes.Length];
        result[0] = FormatVersion;
        var nonce = result.AsSpan(1, NonceSizeBytes);
        RandomNumberGenerator.Fill(nonce);
        using var aesGcm = new AesGcm(_key, TagSizeBytes);
        aesGcm.Encrypt(nonce, plainBytes, result.AsSpan(1 + NonceSizeBytes + TagSizeBytes), result.AsSpan(1 + NonceSizeBytes, TagSizeBytes));
        return result;
    }

    protected override byte[] Unprotect(byte[] encryptedBytes)
    {
        if (encryptedBytes.Length < 1 + NonceSizeBytes + TagSizeBytes || encryptedBytes[0] != FormatVersion)
        {
            throw new CryptographicException("settings.enc の形式が不正です。");
        }

        var cipher = encryptedBytes.AsSpan(1 + NonceSizeBytes + TagSizeBytes);
        var plain = new byte[cipher.Length];
        using var aesGcm = new AesGcm(_key, TagSizeBytes);
        aesGcm.Decrypt(encryptedBytes.AsSpan(1, NonceSizeBytes), cipher, encryptedBytes.AsSpan(1 + NonceSizeBytes, TagSizeBytes), plain);
        return plain;
    }
}
