namespace AI_CRM.Core.MobileInbox.Import;

/// <summary>
/// モバイル取り込みの一時障害まわりの時間方針。
/// </summary>
/// <remarks>
/// 時刻判定の基準は端末が送る撮影日時<b>ではなく</b>受信側（この PC）の現在時刻
/// とする。<c>ScanFailed</c>（一時障害）→ 既定の間隔で再試行、
/// 最大 5 回。
/// </remarks>
public static class MobileImportPolicy
{
    /// <summary>
    /// `scan_failed` 等の一時障害に対する再試行までの最小間隔（1 分間隔、
    /// 時刻判定は受信側の現在時刻）。
    /// </summary>
    public static readonly TimeSpan ScanRetryDelay = TimeSpan.FromMinutes(1);

    /// <summary>
    /// 実行中の解析結果が原本と一致しない一時障害（`scan_conflict`）の最小再試行間隔。
    /// </summary>
    public static readonly TimeSpan ScanConflictDelay = TimeSpan.FromSeconds(4);

    /// <summary>`quota_exceeded` に対する再試行までの間隔。</summary>
    public static readonly TimeSpan QuotaRetryDelay = TimeSpan.FromHours(1);

    /// <summary>
    /// `unsupported_schema` ジョブを残す場合の再判定間隔。
    /// </summary>
    public static readonly TimeSpan UnsupportedSchemaRecheckInterval = TimeSpan.FromHours(1);

    /// <summary>
    /// `unsupported_schema` の終端ジョブを再判定対象として
    /// UI 一覧に残す期間。
    /// </summary>
    public static readonly TimeSpan UnsupportedSchemaRetention = TimeSpan.FromDays(90);

    /// <summary>一時障害の再試行上限。6 回目の試行は行わず人間対応（`ScanFailed`）へ送る。</summary>
    public const int MaxScanAttempts = 5;

    /// <summary>営業メモの上限文字数。</summary>
    public const int MaxNoteLength = 2000;

    /// <summary>タグ 1 件の上限文字数。</summary>
    public const int MaxTagLength = 50;

    /// <summary>タグの上限件数。</summary>
    public const int MaxTagCount = 10;
}
