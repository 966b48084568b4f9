/*
 * Maps each capture status to the fixed snake_case string written to status files, and maps such
 * strings back. One dictionary lists the pairs, and the reverse lookup is built by inverting it,
 * so a new status needs only one entry to work in both directions.
 */
namespace AI_CRM.Core.MobileInbox;

/// <summary>
/// 取込状況のワイヤ表現（既定は lowerCamelCase、状態だけ snake_case
/// 固定）。ドメイン側は .NET 既定の PascalCase で持つため、変換規約はここだけに置く。
/// </summary>
/// <remarks>
/// 和文ラベルは本ファイルに置かない。
/// 本クラスの責務はプロトコル語彙のワイヤ変換のみである。
/// </remarks>
public static class MobileCaptureStatusWire
{
    /// <summary>
    /// Wire values must be unique, because the inverted map is built with ToDictionary, which
    /// throws on a duplicate value when the class is first used.
    /// </summary>
    private static readonly IReadOnlyDictionary<MobileCaptureStatus, string> ToWireMap =
        new Dictionary<MobileCaptureStatus, string>
        {
            [MobileCaptureStatus.Uploading] = "uploading",
            [MobileCaptureStatus.Uploaded] = "uploaded",
            [MobileCaptureStatus.Received] = "received",
            [MobileCaptureStatus.Analyzing] = "analyzing",
            [MobileCaptureStatus.Imported] = "imported",
            [MobileCaptureStatus.WaitingForQuotaReset] = "waiting_for_quota_reset",
            [MobileCaptureStatus.VerificationFailed] = "verification_failed",
            [MobileCaptureStatus.UnsupportedSchema] = "unsupported_schema",
            [MobileCaptureStatus.ScanFailed] = "scan_failed",
            [MobileCaptureStatus.Rejected] = "rejected",
            [MobileCaptureStatus.PcUpdateRequired] = "pc_update_required",
        };

    /// <summary>
    /// Lookup is ordinal, so only the exact lowercase form parses; "Uploaded" or "UPLOADED" is
    /// rejected.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, MobileCaptureStatus> FromWireMap =
        ToWireMap.ToDictionary(p => p.Value, p => p.Key, StringComparer.Ordinal);

    /// <summary>ドメイン値 → ワイヤ値。対応表にない値は例外にする。</summary>
    public static string ToWire(this MobileCaptureStatus status) =>
        ToWireMap.TryGetValue(status, out var wire)
            ? wire
            : throw new ArgumentOutOfRangeException(nameof(status), status, "ワイヤ表現が未定義");

    /// <summary>
    /// ワイヤ値 → ドメイン値。未知の値・null のときは false を返し、
    /// 呼び出し側はその entry を落とす。
    /// </summary>
    public static bool TryParse(string? wire, out MobileCaptureStatus status)
    {
        // Null is checked first because a dictionary lookup does not accept a null key. On
        // failure, status is left at the enum's default value.
        if (wire is not null && FromWireMap.TryGetValue(wire, out status))
        {
            return true;
        }
        status = default;
        return false;
    }
}
