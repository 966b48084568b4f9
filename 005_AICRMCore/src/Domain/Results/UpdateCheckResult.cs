namespace AI_CRM.Core.Domain.Results;

/// <summary>アプリ更新チェックの結果</summary>
public sealed class UpdateCheckResult
{
    /// <summary>更新が利用可能かどうか</summary>
    public bool IsUpdateAvailable { get; init; }

    /// <summary>最新バージョン（セマンティックバージョニング形式）</summary>
    public string LatestVersion { get; init; }

    /// <summary>現在実行中のバージョン</summary>
    public string CurrentVersion { get; init; } = string.Empty;

    /// <summary>リリースノート（Markdown）</summary>
    public string? ReleaseNotes { get; init; }

    /// <summary>最新リリースのダウンロードURL（GitHub Releases ブラウザURL）</summary>
    public string? DownloadUrl { get; init; }

    /// <summary>最新リリースのリリースページURL（更新失敗時のフォールバック用）</summary>
    public string ReleasesPageUrl { get; init; } = string.Empty;

    /// <summary>チェック失敗フラグ（ネットワークエラー等）</summary>
    public bool CheckFailed { get; init; }

    /// <summary>エラーメッセージ（CheckFailed=true時のみ設定）</summary>
    public string? ErrorMessage { get; init; }
}
