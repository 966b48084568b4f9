/*
 * One capture sent from the phone, as the PC's import ledger keeps it: where it came from, how far
 * it got, what was last written to the phone's status file, and what is left to clean up in the
 * pending folder. The key is CaptureId.
 */
using AI_CRM.Core.Domain.Enums;

namespace AI_CRM.Core.Domain.Entities;

/// <summary>スマホ受信箱の取り込みジョブ（1 キャプチャ 1 行）。</summary>
public class MobileImportJob
{
    /// <summary>キャプチャ ID（小文字の UUIDv7、主キー）。</summary>
    public string CaptureId { get; set; } = string.Empty;
    /// <summary>送ってきた端末の UUID。</summary>
    public string DeviceUuid { get; set; } = string.Empty;
    public MobileImportJobStatus Status { get; set; }
    /// <summary>失敗・保留の理由（MobileImportErrorCodes の値）。</summary>
    public string? ErrorCode { get; set; }
    /// <summary>ジョブを作った時刻（UTC）。</summary>
    public DateTime CreatedAt { get; set; }
    /// <summary>終局した時刻（UTC）。</summary>
    public DateTime? CompletedAt { get; set; }
    /// <summary>この時刻（UTC）まで再試行しない。</summary>
    public DateTime? RetryAfter { get; set; }
    /// <summary>サイズ安定判定の観察（CaptureSizeObservation の値）。</summary>
    public string? FirstSeenSizes { get; set; }
    /// <summary>その観察を記録した時刻（UTC）。</summary>
    public DateTime? FirstSeenAt { get; set; }
    /// <summary>pending フォルダの画像ファイル名（PendingFileNameList の JSON）。</summary>
    public string? PendingFileNames { get; set; }
    /// <summary>pending の削除が必要なら 1。</summary>
    public int PendingPurgeRequired { get; set; }
    /// <summary>pending を削除し終えた時刻（UTC）。</summary>
    public DateTime? PendingPurgedAt { get; set; }
    /// <summary>status file へ最後に書けた状態（ワイヤ値）。</summary>
    public string? CloudStatus { get; set; }
    /// <summary>status file の最後に知っているリビジョン。</summary>
    public long? CloudRevision { get; set; }
    /// <summary>まだ書けていない状態（ワイヤ値）。</summary>
    public string? CloudPublishPending { get; set; }
    /// <summary>補助情報付き解析結果（MobileAnalysisEnvelope の JSON）。</summary>
    public string? AnalysisJson { get; set; }
    /// <summary>読み取り（AI 解析）に失敗した回数。</summary>
    public int ScanAttempts { get; set; }
}
