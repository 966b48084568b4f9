/*
 * Windows settings: settings.enc in the app-data folder, encrypted with DPAPI for the current user,
 * so only this Windows account on this PC can read it and no key has to be stored.
 */
using System.Runtime.Versioning;
using System.Security.Cryptography;
using AI_CRM.Core.Services;

namespace AI_CRM.Services.Platform.Windows;

/// <summary>Windows 用のセキュア設定（DPAPI・CurrentUser スコープ）。</summary>
[SupportedOSPlatform("windows")]
public sealed class WindowsSecureSettingsService : SecureSettingsServiceBase
{
    public WindowsSecureSettingsService() : base(Path.Combine(AppDataPath.GetDir(), "settings.enc"))
    {
        LoadSettings();
    }

    protected override byte[] Protect(byte[] plainBytes) =>
        ProtectedData.Protect(plainBytes, null, DataProtectionScope.CurrentUser);

    protected override byte[] Unprotect(byte[] encryptedBytes) =>
        ProtectedData.Unprotect(encryptedBytes, null, DataProtectionScope.CurrentUser);
}
