/*
 * Decides whether the PC may write a new capture status over the current status document. Every
 * refusal comes back as a verdict rather than an exception. The checks run in a fixed order and
 * the first match wins, so an earlier rule can mask a later one.
 */
using AI_CRM.Core.MobileInbox.Documents;
using AI_CRM.Core.MobileInbox.Validation;

namespace AI_CRM.Core.MobileInbox;

/// <summary>
/// モバイル側ステータス書き戻し判定。
/// SDK 非依存の純粋関数。
/// </summary>
/// <remarks>
/// 純粋ロジックを描画層から Core へ移送。
/// </remarks>
public static class MobileCaptureStatusPolicy
{
    /// <summary>モバイル所有の状態か（モバイル側の書き戻しポリシーと同期）。</summary>
    public static bool IsMobileOwned(MobileCaptureStatus status) =>
        status is MobileCaptureStatus.Uploading or MobileCaptureStatus.Uploaded;

    /// <summary>
    /// PC 側から状態を書き戻してよいかを判定する。
    /// 判定順: ①キャプチャ ID 照合 → ②スキーマ版 → ③リビジョン検証
    ///       （expectedRevision が非 null のとき）
    ///       → ④AlreadyPublished → ⑤MobileOwnedStatus → ⑥ImportedIsTerminal。
    /// </summary>
    /// <param name="current">現在の集約。null は ArgumentNullException。</param>
    /// <param name="target">書き込もうとしている状態。</param>
    /// <param name="captureId">状態ファイル名から導出したキャプチャ ID
    /// （集約は自身のファイル名を知らないため呼び出し側が渡す）。</param>
    /// <param name="expectedRevision">
    /// 読み取った時点のリビジョン。null ならリビジョン検証を省く。
    /// </param>
    public static StatusWriteVerdict Decide(CaptureStatusDocument? current,
                                            MobileCaptureStatus target,
                                            string captureId,
                                            long? expectedRevision)
    {
        ArgumentNullException.ThrowIfNull(current);

        // Capture IDs are compared ordinally, so IDs that differ only in case count as a mismatch.
        if (!string.Equals(current.CaptureId, captureId, StringComparison.Ordinal))
        {
            return StatusWriteVerdict.CaptureIdMismatch;
        }

        // Only schema version 1 passes; any other version is refused before revision or status is
        // examined.
        if (current.SchemaVersion != CaptureStatusJson.SupportedSchemaVersion)
        {
            return StatusWriteVerdict.UnsupportedSchemaVersion;
        }

        // Only a newer revision on disk is stale. Expected 4 with current 5 gives Stale, while
        // current 4 or lower continues.
        if (expectedRevision is { } expected && current.Revision > expected)
        {
            return StatusWriteVerdict.Stale;
        }

        // This rule is checked before the ownership and terminal rules, and it requires UpdatedBy
        // to be exactly "pc". A document already at Imported written by "pc", with target
        // Imported, answers AlreadyPublished instead of Write.
        if (string.Equals(current.UpdatedBy, "pc", StringComparison.Ordinal)
            && current.Status == target)
        {
            return StatusWriteVerdict.AlreadyPublished;
        }

        // This check fires before the terminal check, so Imported to Uploading returns
        // MobileOwnedStatus rather than ImportedIsTerminal.
        if (IsMobileOwned(target))
        {
            return StatusWriteVerdict.MobileOwnedStatus;
        }

        // Once a capture is Imported, only Imported may be written again; any other target is
        // refused.
        if (current.Status == MobileCaptureStatus.Imported && target != MobileCaptureStatus.Imported)
        {
            return StatusWriteVerdict.ImportedIsTerminal;
        }

        return StatusWriteVerdict.Write;
    }
}
