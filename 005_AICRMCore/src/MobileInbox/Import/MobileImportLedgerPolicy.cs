/*
 * Makes pure decisions about a MobileImportJob without reading or writing storage: whether its
 * status is final, which capture-status wire value to record once it ends, and whether its pending
 * images may be purged. ShouldPurgePending combines the job's purge flags with PurgeGateStatus,
 * comparing that value to the job's CloudStatus. Every method throws ArgumentNullException for a
 * null job.
 */
using AI_CRM.Core.Domain.Entities;
using AI_CRM.Core.Domain.Enums;

namespace AI_CRM.Core.MobileInbox.Import;

/// <summary>
/// 取り込み台帳（<see cref="MobileImportJob"/>）の純粋判定。
/// DB を触らない契約をテストで直接押さえる。
/// </summary>
public static class MobileImportLedgerPolicy
{
    /// <summary>
    /// 取り込みが確定した状態（<see cref="MobileImportJobStatus.Imported"/> または
    /// <see cref="MobileImportJobStatus.Failed"/>）。
    /// </summary>
    public static bool IsTerminal(MobileImportJobStatus status)
        => status is MobileImportJobStatus.Imported or MobileImportJobStatus.Failed;

    /// <summary>
    /// ジョブが終局したとき、判定台帳へ記録すべき状態を返す。
    /// 終局以外は null を返し、記録しない。
    /// </summary>
    public static string? CaptureStateAfter(MobileImportJob job)
    {
        ArgumentNullException.ThrowIfNull(job);
        // Only Imported, and Failed with exactly "rejected" or "unsupported_schema_expired", map
        // to a value; a Failed job with another code such as "scan_failed" is terminal yet yields
        // null, so nothing is recorded.
        return job.Status switch
        {
            MobileImportJobStatus.Imported => MobileCaptureStatusWire.ToWire(
                MobileCaptureStatus.Imported),
            MobileImportJobStatus.Failed => job.ErrorCode switch
            {
                "rejected" => MobileCaptureStatusWire.ToWire(MobileCaptureStatus.Rejected),
                "unsupported_schema_expired" => MobileCaptureStatusWire.ToWire(
                    MobileCaptureStatus.VerificationFailed),
                _ => null,
            },
            _ => null,
        };
    }

    /// <summary>
    /// 保留画像削除の確認ゲートで <see cref="MobileImportJob.CloudStatus"/> と
    /// 突き合わせる状態値を返す。<see cref="MobileImportJobStatus.Imported"/>
    /// は取り込み済み、<see cref="MobileImportJobStatus.Failed"/> で
    /// <see cref="MobileImportJob.ErrorCode"/> が <c>rejected</c> なら却下、
    /// <c>unsupported_schema_expired</c> なら検証失敗の状態値を返す。
    /// それ以外（進行中・未知の失敗コード）は null。
    /// </summary>
    public static string? PurgeGateStatus(MobileImportJob job)
    {
        ArgumentNullException.ThrowIfNull(job);
        // Uses the same mapping as CaptureStateAfter, so a job whose capture state is recorded
        // also has a purge gate value, and a job with no recorded state has none.
        return job.Status switch
        {
            MobileImportJobStatus.Imported => MobileCaptureStatusWire.ToWire(
                MobileCaptureStatus.Imported),
            MobileImportJobStatus.Failed => job.ErrorCode switch
            {
                "rejected" => MobileCaptureStatusWire.ToWire(MobileCaptureStatus.Rejected),
                "unsupported_schema_expired" => MobileCaptureStatusWire.ToWire(
                    MobileCaptureStatus.VerificationFailed),
                _ => null,
            },
            _ => null,
        };
    }

    /// <summary>
    /// 保留画像の削除を実行してよいかの確認ゲート本体。
    /// <paramref name="job"/> の <see cref="MobileImportJob.PendingPurgeRequired"/>=1・
    /// <see cref="MobileImportJob.PendingPurgedAt"/> 未設定・
    /// <see cref="MobileImportJob.CloudPublishPending"/> なし、かつ
    /// <see cref="PurgeGateStatus"/> の値と
    /// <see cref="MobileImportJob.CloudStatus"/> が一致するときだけ true。
    /// </summary>
    public static bool ShouldPurgePending(MobileImportJob job)
    {
        ArgumentNullException.ThrowIfNull(job);
        // The flag must be exactly 1; any other value blocks the purge. A set PendingPurgedAt also
        // blocks it, so a job is never purged a second time.
        if (job.PendingPurgeRequired != 1 || job.PendingPurgedAt.HasValue)
        {
            return false;
        }

        // Any non-null CloudPublishPending blocks the purge, whatever its content.
        if (job.CloudPublishPending is not null)
        {
            return false;
        }

        // Example: an Imported job with the flag at 1, not yet purged, nothing pending, and
        // CloudStatus equal to the Imported wire value gives true; a null or differently cased
        // CloudStatus gives false.
        var expected = PurgeGateStatus(job);
        return expected is not null
            && string.Equals(job.CloudStatus, expected, StringComparison.Ordinal);
    }
}
