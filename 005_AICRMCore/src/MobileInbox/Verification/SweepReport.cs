namespace AI_CRM.Core.MobileInbox.Verification;

/// <summary>
/// 一回の sweep の集計結果。件数だけを持つ。
/// </summary>
/// <param name="InboxConfigured">受信箱が設定されているか。設定されていないときの結果は<see cref="NotConfigured"/>。</param>
/// <param name="BoundDeviceCount">紐付いている端末の数。</param>
/// <param name="CandidateCount">候補の数。</param>
/// <param name="ReceivedCount">受け取った数。</param>
/// <param name="AlreadyReceivedCount">受理済みだったものの数。</param>
/// <param name="RejectedCount">弾かれたものの数。</param>
/// <param name="UnsupportedSchemaCount">未対応の書式版だったものの数。</param>
/// <param name="VerificationFailedCount">画像 sidecar の検証に失敗したものの数。</param>
/// <param name="PendingByReason">保留の理由ごとの件数。</param>
/// <param name="StatusPublishFailureCount">status file の書き込みに失敗した数。</param>
/// <param name="ImportedCount">取り込みに成功した数。</param>
/// <param name="PendingPurgedCount">purge した pending payload の数。</param>
/// <param name="QuotaExceededCount">容量不足で書き込めなかった数。</param>
/// <param name="ScanInProgressCount">読取中のため再走査へ持ち越した数。</param>
/// <param name="ScanFailedCount">一覧の読取に失敗した数。</param>
/// <param name="PcUpdateRequiredCount">PC 側の更新が必要な版で隔離した数。</param>
/// <param name="SchemaResumedCount">保留から再開して取り込みが完走した数。</param>
/// <param name="SchemaExpiredCount">保留期限が切れた数。</param>
public sealed record SweepReport(
    bool InboxConfigured,
    int BoundDeviceCount,
    int CandidateCount,
    int ReceivedCount,
    int AlreadyReceivedCount,
    int RejectedCount,
    int UnsupportedSchemaCount,
    int VerificationFailedCount,
    IReadOnlyDictionary<NotYetReason, int> PendingByReason,
    int StatusPublishFailureCount,
    int ImportedCount = 0,
    int PendingPurgedCount = 0,
    int QuotaExceededCount = 0,
    int ScanInProgressCount = 0,
    int ScanFailedCount = 0,
    int PcUpdateRequiredCount = 0,
    int SchemaResumedCount = 0,
    int SchemaExpiredCount = 0)
{
    /// <summary>未設定状態の結果。「何も読まなかった」を「保留 0 件という結果」と取り違えさせない。</summary>
    public static SweepReport NotConfigured { get; } = new(
        false,
        0,
        0,
        0,
        0,
        0,
        0,
        0,
        new Dictionary<NotYetReason, int>(),
        0);

    /// <summary>保留の総数（<see cref="PendingByReason"/> の合計）。</summary>
    public int PendingCount => PendingByReason.Values.Sum();
}
