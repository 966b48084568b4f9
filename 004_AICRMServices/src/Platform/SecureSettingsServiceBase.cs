/*
 * Keeps the settings as a string dictionary in one encrypted file. The subclass supplies the byte
 * transforms Protect and Unprotect and calls LoadSettings once its key is ready. Every Set writes
 * the whole dictionary back through a temporary file. A file that cannot be decrypted or parsed
 * (another key, damage) is treated as empty, and the next Set replaces it.
 */
using System.Security.Cryptography;
using System.Text.Json;
using AI_CRM.Core.Interfaces;

namespace AI_CRM.Services.Platform;

/// <summary>暗号化した設定ファイルに設定値を保存する <see cref="ISecureSettingsService"/> の共通部分（スレッドセーフ）。</summary>
public abstract class SecureSettingsServiceBase : ISecureSettingsService
{
    private readonly string _settingsFilePath;
    private readonly object _lock = new();
    private Dictionary<string, string> _values = new();

    protected SecureSettingsServiceBase(string settingsFilePath)
    {
        _settingsFilePath = settingsFilePath;
    }

    /// <summary>設定ファイルを読み込む。復号や解析に失敗したら空の設定で始める。</summary>
    protected void LoadSettings()
    {
        lock (_lock)
        {
            if (!File.Exists(_settingsFilePath)) return;
            try
            {
                var plain = Unprotect(File.ReadAllBytes(_settingsFilePath));
                _values = JsonSerializer.Deserialize<Dictionary<string, string>>(plain) ?? new();
            }
            catch (Exception ex) when (ex is CryptographicException or JsonException or IOException)
            {
                _values = new();
            }
        }
    }

    protected abstract byte[] Protect(byte[] plainBytes);

    protected abstract byte[] Unprotect(byte[] encryptedBytes);

    public string? Get(string key)
    {
        lock (_lock) return _values.TryGetValue(key, out var value) ? value : null;
    }

    /// <summary>値を保存する。空文字（または null）はキーを消す。</summary>
    public void Set(string key, string value)
    {
        lock (_lock)
        {
            if (string.IsNullOrEmpty(value)) _values.Remove(key);
            else _values[key] = value;

            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_settingsFilePath))!);
            var temp = _settingsFilePath + ".tmp";
            File.WriteAllBytes(temp, Protect(JsonSerializer.SerializeToUtf8Bytes(_values)));
            File.Move(temp, _settingsFilePath, overwrite: true);
        }
    }
}
