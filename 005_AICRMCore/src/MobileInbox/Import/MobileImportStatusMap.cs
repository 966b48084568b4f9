using AI_CRM.Core.Domain.Results;

namespace AI_CRM.Core.MobileInbox.Import;

/// <summary>
/// <see cref="MobileCaptureStatus"/> からの UI 写像（ドメイン側が属さない知識）。
/// </summary>
public static class MobileImportStatusMap
{
    /// <summary>ボタンで再試行できる状態。</summary>
    public static bool IsRetryable(MobileCaptureStatus status)
        => status is
            MobileCaptureStatus.WaitingForQuotaReset
            or MobileCaptureStatus.VerificationFailed
            or MobileCaptureStatus.UnsupportedSchema
            or MobileCaptureStatus.ScanFailed
            or MobileCaptureStatus.PcUpdateRequired;

    /// <summary>ジョブの失敗コードへのユーザ向け短文（端末の表示文言と同じ意図）。</summary>
    public static string? MessageFor(string? errorCode) => errorCode switch
    {
        "quota_exceeded" =>
            "今月の読み取り回数の上限に達しました。翌月になったら自動で取り込みます。",
        "scan_failed" => "読み取りに失敗しました。お手数ですが、もう一度撮影してお送りください。",
        "pc_update_required" =>
            "この撮影方法にはパソコン側の更新が必要です。パソコンのアプリを更新してください。",
        "unsupported_schema_expired" =>
            "取り込めませんでした。お手数ですが再撮影してください。",
        _ => null,
    };
}
