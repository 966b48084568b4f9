/*
 * Decides whether uploaded capture files have stopped changing, using only the size snapshot and
 * first-seen time that the caller kept from earlier calls. After RecordAndWait the caller stores
 * ObservationToPersist and calls again later. The capture counts as ready only on Stable.
 */
namespace AI_CRM.Core.MobileInbox.Verification;

/// <summary>キャプチャの安定性判定の戻り値。</summary>
public readonly record struct StabilityDecision(
    StabilityVerdict Verdict,                  // 判定結果
    NotYetReason? Reason,                      // RecordAndWait / Wait のときの理由のみ。Stable のときは null
    string? ObservationToPersist);             // RecordAndWait のみ呼出し側が記録する観察文字列

/// <summary>安定性判定ポリシー。SDK 非依存。
/// 書き込み途中のキャプチャを取り込まないよう、ファイルサイズが一定時間変わらないことを確かめる。</summary>
public static class CaptureStabilityPolicy
{
    /// <summary>サイズが変わらないまま経過すべき時間。</summary>
    public static readonly TimeSpan StabilityWindow = TimeSpan.FromSeconds(3);

    /// <summary>
    /// 記録済みの観察と現在のサイズを比べ、記録から StabilityWindow 以上サイズが
    /// 変わっていなければ Stable を返す。状態ミューテーションは行わない。
    /// </summary>
    public static StabilityDecision Decide(
        string? persistedObservation,
        DateTimeOffset? firstSeenAt,
        IReadOnlyDictionary<string, long> currentSizes,
        DateTimeOffset now)
    {
        ArgumentNullException.ThrowIfNull(currentSizes);

        // The current snapshot is composed up front because three of the return paths hand it back
        // for storing.
        var currentObservation = CaptureSizeObservation.Compose(currentSizes);
        // A stored value that does not parse is treated as no observation at all.
        var observation = CaptureSizeObservation.TryParse(persistedObservation);

        // 観察未記録 ⇒ この呼び出しで観察を記録して待機する。
        if (observation is null || firstSeenAt is null)
        {
            return new StabilityDecision(
                StabilityVerdict.RecordAndWait,
                NotYetReason.AwaitingSizeStability,
                currentObservation);
        }

        // サイズが変動しているケース ⇒ 新しい観察を記録して待機する（継続書き込みの追跡）。
        if (!CaptureSizeObservation.AreIdentical(observation, currentSizes))
        {
            return new StabilityDecision(
                StabilityVerdict.RecordAndWait,
                NotYetReason.SizeChanged,
                currentObservation);
        }

        // Example with the 3-second window: first seen at 10:00:00 and now at 10:00:02 gives Wait,
        // and at 10:00:03 or later gives Stable. An empty folder composes to {} and parses back as
        // an empty map, so it can also become Stable.
        var stableFor = now - firstSeenAt.Value;
        if (stableFor < TimeSpan.Zero)
        {
            // firstSeenAt が未来日付のケース ⇒ 観察を記録し直して待機継続。
            return new StabilityDecision(
                StabilityVerdict.RecordAndWait,
                NotYetReason.AwaitingSizeStability,
                currentObservation);
        }
        if (stableFor < StabilityWindow)
        {
            // Wait carries no observation to store, because the current sizes match the stored
            // snapshot.
            return new StabilityDecision(StabilityVerdict.Wait, NotYetReason.AwaitingSizeStability, ObservationToPersist: null);
        }

        return new StabilityDecision(StabilityVerdict.Stable, Reason: null, ObservationToPersist: null);
    }
}
