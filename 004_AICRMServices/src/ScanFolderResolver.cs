/*
 * Finds the folder where scanned images are saved. A folder set by the user in the secure settings
 * is used if it exists; otherwise the scanner application's standard folder is used, and failing
 * that, the user's Pictures folder.
 */
using AI_CRM.Core.Interfaces;
using AI_CRM.Core.Services;

namespace AI_CRM.Services;

/// <summary>
/// ScanSnap の保存先フォルダを解決する。
/// 優先順: ユーザーが設定で指定したフォルダ（<c>scansnap_folder</c>）→ PFU 標準のスキャンフォルダ → マイ ピクチャ。
/// </summary>
public sealed class ScanFolderResolver : IScanFolderResolver
{
    private readonly ISecureSettingsService _settings;

    public ScanFolderResolver(ISecureSettingsService settings)
    {
        _settings = settings;
    }

    /// <summary>
    /// ユーザー指定フォルダ → 標準フォルダ（ScanSnap Home / マイ ピクチャ）の順で解決する。
    /// </summary>
    /// <returns>解決したフォルダのパス</returns>
    public string GetScanFolder()
    {
        // Whitespace is trimmed before the quotes, so a value stored as "C:\Scans" with spaces
        // around it becomes C:\Scans. A missing setting gives null and falls through, and a
        // configured folder that does not exist is ignored without error.
        var configured = _settings.Get("scansnap_folder")?.Trim().Trim('"');
        if (!string.IsNullOrEmpty(configured) && Directory.Exists(configured))
        {
            return configured;
        }

        return GetDefaultFolder();
    }

    /// <summary>
    /// 設定が無いときの既定の場所。ScanSnap Home の標準フォルダがあればそれを、無ければマイ ピクチャを返す。
    /// </summary>
    public string GetDefaultFolder()
    {
        if (OperatingSystem.IsMacOS())
        {
            var macAppDefault = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                "Documents", "ScanSnap Home");
            if (Directory.Exists(macAppDefault))
            {
                return macAppDefault;
            }

            return Environment.GetFolderPath(Environment.SpecialFolder.MyPictures);
        }

        // Every OS other than macOS takes this branch and looks under the roaming application-data
        // root.
        var windowsHomeDefault = Path.Combine(AppDataPath.GetRoamingRoot(), "PFU", "ScanSnap Home", "ScanSnap Home");
        if (Directory.Exists(windowsHomeDefault))
        {
            return windowsHomeDefault;
        }

        return Environment.GetFolderPath(Environment.SpecialFolder.MyPictures);
    }
}
