/*
 * Decides the program's licence state from the stored key. Validate decodes the key with
 * LicenseKeyCodec, checks its ECDSA signature against any configured public key, parses the JSON
 * payload, and applies machine binding and expiry. GetStatus adds the revoked flag and, for
 * subscriptions, the offline grace window on top of an Active result; it falls back to the trial
 * clock when no key is stored or the stored key is Invalid. Activate is the only writer of the
 * key, and it also clears the revoked flag and restarts the grace window. All state lives in
 * ISecureSettingsService under the keys declared here.
 */
using System.Security.Cryptography;
using System.Text.Json;
using AI_CRM.Core.Domain;
using AI_CRM.Core.Domain.Enums;
using AI_CRM.Core.Domain.Results;
using AI_CRM.Core.Interfaces;

namespace AI_CRM.Core.Services;

/// <summary>
/// ライセンス検証サービス（spec REQ-090〜093）。
/// 起動時に保存キーを ECDSA P-256 で検証。署名なし/無効時は試用期間（60日）にフォールバック。
/// 公開鍵は複数（分散IDで鍵ローテーションを許容：弾き対策として版を重ねて移行する）。
/// </summary>
public class LicenseService : ILicenseService
{
    private readonly ISecureSettingsService _settings;
    private readonly IMachineIdentityService _machine;
    private readonly string[] _publicKeysSpki;

    private const string LicenseKeySetting = "license_key";
    private const string TrialStartSetting = "license_trial_start";
    public const int TrialDays = 60;

    // 保守ポータル連携用の設定キー（REQ-102/103）。
    public const string RevokedSettingKey = "license_revoked";     // "true" なら失効
    public const string GraceUntilSettingKey = "license_grace_until"; // ISO-8601（UTC）。サーバー到達不能時の猶予期限
    public const int GraceDays = 7; // オフライン猶予日数（REQ-103）

    // 既定の公開鍵（SPKI Base64）。コンストラクタ引数で上書き可能。
    private static readonly string[] DefaultPublicKeysSpki = new[]
    {
        // 版0
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEiY6KNLr812b6Pfix4sGMKhsHGB5vpXVT3WYj7oT18xne54Z59HsK7y0c7mLyzwG0wOSSiQ13/wSwhGOOqHrbog==",
        // 版1（聚合キーの検証用）
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEfH9SW+BSfXmysiCv/EAZ2YanJvdHEIfpDj472w0GeM3LGSt2lzJVm+RR/4LKGoPAIP2Eq4fTNE/zgmuJv1i2Fg=="
    };

    public LicenseService(ISecureSettingsService settings, IMachineIdentityService machine,
        string[]? publicKeysSpki = null)
    {
        _settings = settings;
        _machine = machine;
        // A null or empty array falls back to the built-in keys, so verification always has at
        // least one key to try.
        _publicKeysSpki = publicKeysSpki is { Length: > 0 } ? publicKeysSpki : DefaultPublicKeysSpki;
    }

    public LicenseStatus GetStatus()
    {
        var key = _settings.Get(LicenseKeySetting);
        if (!string.IsNullOrWhiteSpace(key))
        {
            // The stored key is validated again on every call, so changes to expiry, machine
            // identity or the configured keys show up immediately.
            var v = Validate(key);
            if (v.State == LicenseState.Active)
            {
                // 保守ポータルの失効フラグを反映（REQ-102）。
                if (IsRevokedFlagSet())
                    return new LicenseStatus
                    {
                        State = LicenseState.Expired,
                        IsRevoked = true,
                        LicenseeName = v.LicenseeName,
                        Plan = v.Plan,
                        Seats = v.Seats,
                        ExpiresUtc = v.ExpiresUtc,
                        Tier = v.Tier,
                        MonthlyScanLimit = v.MonthlyScanLimit,
                        Features = v.Features,
                        Message = "ライセンスが失効しました。管理者にお問い合わせのうえ、再認証してください。"
                    };
                // Revocation is checked only for keys that are otherwise valid. It turns them into
                // Expired with IsRevoked set, and it runs before the grace logic, so a revoked
                // subscription never reports grace days.
                if (v.Plan == LicensePlan.Subscription)
                    return WithGrace(v); // サブスク認可は猶予付き（REQ-103）
            }
            // An Expired key is returned as it is, so a lapsed licence reports Expired instead of
            // trial days. Only an Invalid key, meaning bad format, bad signature or the wrong
            // machine, drops through to TrialStatus.
            if (v.State is LicenseState.Active or LicenseState.Expired)
                return v;
        }
        // Reached when no key is stored or the stored key validated as Invalid.
        return TrialStatus();
    }

    public LicenseStatus Activate(string productKey)
    {
        // Only keys that validate as Active are stored. Expired, Invalid and wrong-machine keys
        // are returned without touching settings.
        var status = Validate(productKey);
        if (status.State == LicenseState.Active)
        {
            var trimmedNew = productKey.Trim();
            // The previous key is read before it is overwritten, so the grace reset below can tell
            // a new key from the same one entered again. The comparison trims both and is
            // case-sensitive.
            var previous = _settings.Get(LicenseKeySetting);
            _settings.Set(LicenseKeySetting, trimmedNew);
            _settings.Set(RevokedSettingKey, string.Empty); // 再有効化で失効フラグを解除
            // 新キーを登録したら猶予期限を起点に戻す（同一キーの再登録では起点を維持、REQ-103）
            if (!string.Equals(previous?.Trim(), trimmedNew, StringComparison.Ordinal))
                _settings.Set(GraceUntilSettingKey,
                    DateTime.UtcNow.AddDays(GraceDays).ToString("o", System.Globalization.CultureInfo.InvariantCulture));
        }
        return status;
    }

    /// <summary>保守ポータルが失効フラグを立てているかを判定する（REQ-102）。</summary>
    private bool IsRevokedFlagSet()
        => string.Equals(_settings.Get(RevokedSettingKey), "true", StringComparison.OrdinalIgnoreCase);

    /// <summary>サブスク認可の猶予期限を取得する。未登録・パース不能は null。</summary>
    private DateTime? ParseGraceUntil()
    {
        // The stamp is parsed as UTC. A stamp without an offset is assumed to be UTC, and one with
        // an offset is converted, which matches the round-trip "o" format that Activate writes.
        var raw = _settings.Get(GraceUntilSettingKey);
        if (string.IsNullOrWhiteSpace(raw)) return null;
        return DateTime.TryParse(raw,
                   System.Globalization.CultureInfo.InvariantCulture,
                   System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal,
                   out var dt)
            ? dt
            : null;
    }

    /// <summary>サブスク認可に猶予情報を付与する（REQ-103）。猶予期限が未登録なら猶予日数をそのまま付与する。</summary>
    private LicenseStatus WithGrace(LicenseStatus st)
    {
        var until = ParseGraceUntil();
        double remDays;
        var expired = false;
        if (until == null)
        {
            remDays = GraceDays; // 起点なし＝猶予日数をそのまま付与
        }
        else
        {
            // Partial days round up, and NeedsOnlineCheck turns on only once the stored instant
            // has passed. With 2.5 days left it shows 3; at 0.4 days past, Ceiling(-0.4) gives 0
            // remaining and the check is required.
            remDays = Math.Ceiling((until.Value - DateTime.UtcNow).TotalDays);
            expired = DateTime.UtcNow > until.Value; // 猶予期限を過ぎたらオンライン確認が必要
        }

        // A new status is built, so the Validate result itself is not changed. State stays
        // Active even after the window lapses, and only NeedsOnlineCheck and the message signal
        // the lapse to callers.
        return new LicenseStatus
        {
            State = st.State,
            LicenseeName = st.LicenseeName,
            Plan = st.Plan,
            Seats = st.Seats,
            ExpiresUtc = st.ExpiresUtc,
            Tier = st.Tier,
            MonthlyScanLimit = st.MonthlyScanLimit,
            Features = st.Features,
            NeedsOnlineCheck = expired,
            GraceDaysRemaining = (int)remDays,
            Message = expired
                ? $"サーバーに{GraceDays}日以上接続できていません。オンライン環境で再確認してください（集約機能を一時停止しています）。"
                : st.Message
        };
    }

    /// <summary>
    /// 保存済みのライセンスキーを返す（前後の空白は除去）。未登録なら null。
    /// エンジン認可用（宣言をエンジンへ渡す）。
    /// </summary>
    public string? GetActiveLicenseKey()
    {
        // Returns the same trimmed form that Activate stored, without validating it.
        var key = _settings.Get(LicenseKeySetting);
        if (!string.IsNullOrWhiteSpace(key))
            return key.Trim();
        return null;
    }

    public LicenseStatus Validate(string productKey)
    {
        if (string.IsNullOrWhiteSpace(productKey))
            return Invalid("キーが入力されていません");

        // The signature is checked before any JSON parsing, so the deserializer only ever sees
        // bytes signed by a configured key.
        if (!LicenseKeyCodec.TryDecode(productKey, out var payloadBytes, out var signature))
            return Invalid("キーの形式が正しくありません");

        if (!VerifySignature(payloadBytes, signature))
            return Invalid("キーの署名が無効です");

        LicensePayload? payload;
        try
        {
            payload = JsonSerializer.Deserialize<LicensePayload>(payloadBytes);
        }
        catch (JsonException)
        {
            return Invalid("キーの内容を解釈できません");
        }

        if (payload == null) return Invalid("キーの内容が空です");

        // Any plan value other than "subscription", in any letter case, is treated as Lifetime,
        // and so is a missing value.
        var plan = string.Equals(payload.Plan, "subscription", StringComparison.OrdinalIgnoreCase)
            ? LicensePlan.Subscription
            : LicensePlan.Lifetime;

        // An unknown or absent tier becomes null rather than an error. Features default to an
        // empty array, so callers need no null check.
        var tier = ParseTier(payload.Tier);
        var features = payload.Features ?? Array.Empty<string>();

        // Issue#14: 占有モデル（マシンID束縛）。fp を持つキーは、この機のマシンIDと
        // 一致しない場合は別PC流用とみなして拒否する（署名・分散IDと協調して複数台での使い回しを防ぐ）。
        // fp なし（期間制サブスクレガシー等）は従来どおり照合をスキップ（後方互換）。
        if (!string.IsNullOrWhiteSpace(payload.Fingerprint)
            && !string.Equals(payload.Fingerprint, _machine.GetFingerprint(), StringComparison.OrdinalIgnoreCase))
        {
            // A machine mismatch is Invalid rather than Expired, so GetStatus falls back to the
            // trial clock. The name and plan are kept for display.
            return new LicenseStatus
            {
                State = LicenseState.Invalid,
                LicenseeName = payload.Name,
                Plan = plan,
                Message = "このキーは別のPC用に発行されています（マシンIDが一致しません）"
            };
        }

        DateTime? expires = null;
        if (!string.IsNullOrWhiteSpace(payload.Expires) &&
            DateTime.TryParse(payload.Expires, System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None, out var exp))
        {
            // Only the date part of the expiry counts, and it is compared with today's UTC date. A
            // key expiring on day D is still Active on D and becomes Expired from D+1.
            expires = exp.Date;
            if (exp.Date < DateTime.UtcNow.Date)
                return new LicenseStatus
                {
                    State = LicenseState.Expired,
                    LicenseeName = payload.Name,
                    Plan = plan,
                    Seats = payload.Seats,
                    ExpiresUtc = expires,
                    Tier = tier,
                    MonthlyScanLimit = payload.MonthlyScanLimit,
                    Features = features,
                    Message = "ライセンスの有効期限が切れています（" + payload.Expires + "）"
                };
        }

        // A subscription without a parsable Expires still reaches this point as Active, with
        // ExpiresUtc left null.
        return new LicenseStatus
        {
            State = LicenseState.Active,
            LicenseeName = payload.Name,
            Plan = plan,
            Seats = payload.Seats,
            ExpiresUtc = expires,
            Tier = tier,
            MonthlyScanLimit = payload.MonthlyScanLimit,
            Features = features,
            Message = plan == LicensePlan.Lifetime ? "永続ライセンス" : "有効期限: " + payload.Expires
        };
    }

    /// <summary>
    /// Surrounding spaces and letter case are ignored, and a null tier short-circuits to null
    /// through the ?. operator.
    /// </summary>
    private static LicenseTier? ParseTier(string? tier) => tier?.Trim().ToLowerInvariant() switch
    {
        "free" => LicenseTier.Free,
        "solo" => LicenseTier.Solo,
        "pro" => LicenseTier.Pro,
        "business" => LicenseTier.Business,
        _ => null
    };

    private LicenseStatus TrialStatus()
    {
        // A missing or unreadable start date is replaced by today's UTC date and saved. The 60-day
        // clock therefore starts on the first check that finds no usable licence.
        var raw = _settings.Get(TrialStartSetting);
        DateTime start;
        if (string.IsNullOrWhiteSpace(raw) || !DateTime.TryParse(raw,
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None, out start))
        {
            start = DateTime.UtcNow.Date;
            _settings.Set(TrialStartSetting, start.ToString("yyyy-MM-dd",
                System.Globalization.CultureInfo.InvariantCulture));
        }

        // Counts whole calendar days. With a start 10 days ago, remaining is 50; on day 60,
        // remaining is 0, so the trial reports TrialExpired with zero days left.
        var used = (DateTime.UtcNow.Date - start.Date).Days;
        var remaining = TrialDays - used;
        if (remaining <= 0)
            return new LicenseStatus
            {
                State = LicenseState.TrialExpired,
                TrialDaysRemaining = 0,
                Message = "試用期間が終了しました。プロダクトキーを入力してください。"
            };

        return new LicenseStatus
        {
            State = LicenseState.Trial,
            TrialDaysRemaining = remaining,
            Message = $"試用期間中（残り {remaining} 日）"
        };
    }

    private bool VerifySignature(byte[] data, byte[] signature)
    {
        // いずれかの公開鍵で検証できれば有効（鍵ローテーション＝弾き対策の世代移行に対応）
        foreach (var spki in _publicKeysSpki)
        {
            // A malformed Base64 string or an unreadable key is skipped, so one bad entry does not
            // block the others.
            try
            {
                using var ecdsa = ECDsa.Create();
                ecdsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(spki), out _);
                // The signature must be the fixed-length r||s concatenation (IEEE P1363) over a
                // SHA-256 hash of the payload bytes, not DER. The first key that verifies wins.
                if (ecdsa.VerifyData(data, signature, HashAlgorithmName.SHA256,
                        DSASignatureFormat.IeeeP1363FixedFieldConcatenation))
                    return true;
            }
            catch (FormatException) { /* 不正な公開鍵文字列は次の鍵へ */ }
            catch (CryptographicException) { /* 鍵デコード不能は次の鍵へ */ }
        }

        // Returns false when no key verifies, which includes the empty signature that the codec
        // can return.
        return false;
    }

    /// <summary>
    /// Invalid results carry only a state and a message, with no plan, tier or feature data.
    /// </summary>
    private static LicenseStatus Invalid(string message) => new()
    {
        State = LicenseState.Invalid,
        Message = message
    };
}
