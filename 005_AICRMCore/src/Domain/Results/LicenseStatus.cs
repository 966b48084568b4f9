/*
 * Immutable, init-only snapshot of a licence check. Besides the raw state, plan, tier and limits,
 * it exposes derived gates: the app runs only in Active or Trial, reauthentication is needed when
 * revoked or past the online-check deadline, and cloud sync needs Active with a tier of at least
 * Business, where an unset Tier counts as Business.
 */
using AI_CRM.Core.Domain.Enums;

namespace AI_CRM.Core.Domain.Results;

/// <summary>
/// ライセンスの現在状態 — Verify の結果。UI のゲーティング判断にそのまま使う。
/// </summary>
public sealed class LicenseStatus
{
    public LicenseState State       { get; init; }
    public string?      LicenseeName { get; init; }
    public LicensePlan? Plan        { get; init; }
    public DateTime?    ExpiresUtc  { get; init; }   // Trial は TrialEndsUtc
    /// <summary>
    /// Defaults to 0 when not set, so it only carries meaning for Trial states.
    /// </summary>
    public int          TrialDaysRemaining { get; init; }
    public string?      Message     { get; init; }

    // ── tier/seat/features（UI ゲーティング用）──
    public LicenseTier? Tier        { get; init; }
    /// <summary>
    /// Starts at 1 rather than 0, so a status built without seat information still allows one seat.
    /// </summary>
    public int          Seats       { get; init; } = 1;
    public int?         MonthlyScanLimit { get; init; }      // null = 無制限
    public IReadOnlyList<string> Features { get; init; } = Array.Empty<string>();
    public bool         IsRevoked   { get; init; }           // オンライン確認で差し戻しを検知した状態
    public bool         NeedsOnlineCheck { get; init; }      // 確認期限を超過し、まだ猶予内
    public int          GraceDaysRemaining { get; init; }    // 確認期限切れ後の残り猶予日数

    /// <summary>起動に再認証（オンライン確認）を要する状態か。</summary>
    public bool RequiresReauth => IsRevoked || NeedsOnlineCheck;

    /// <summary>アプリ本体を稼働させてよいか（Active / Trial）。</summary>
    public bool CanRunApp  => State is LicenseState.Active or LicenseState.Trial;
    /// <summary>クラウド同期を使ってよいか（Active & tier≥Business）。</summary>
    public bool AllowsCloudSync =>
        State == LicenseState.Active && (Tier ?? LicenseTier.Business) >= LicenseTier.Business;
}
