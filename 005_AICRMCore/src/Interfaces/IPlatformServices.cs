/*
 * Contracts the platform part fills per OS: encrypted settings, the machine fingerprint, detection
 * of cloud placeholder files, and the app-data folder.
 */
namespace AI_CRM.Core.Interfaces;

/// <summary>暗号化して保存するアプリ設定（キーと文字列値）。</summary>
public interface ISecureSettingsService
{
    /// <summary>値。未設定なら null。</summary>
    string? Get(string key);
    /// <summary>値を保存する。空文字列で消す。</summary>
    void Set(string key, string value);
}

/// <summary>この PC を識別する指紋（ライセンスの端末照合・端末 ID に使う）。</summary>
public interface IMachineIdentityService
{
    string GetFingerprint();
}

/// <summary>クラウド同期のプレースホルダ（実体がまだローカルに無いファイル）の判定。</summary>
public interface IPlaceholderDetector
{
    bool IsPlaceholder(string path);
}

/// <summary>アプリデータフォルダの場所。</summary>
public interface IAppDataPathProvider
{
    string GetAppDataDir();
}
