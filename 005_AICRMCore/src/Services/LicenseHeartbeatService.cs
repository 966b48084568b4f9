/*
 * Checks with the aggregation service whether the active licence key is still valid and records
 * the outcome in secure settings. CheckAsync posts the key as a bearer token and reads valid,
 * state and plan from the JSON reply. Only a definite answer changes stored state: revoked sets
 * the revocation marker, while valid clears it and, for subscriptions, extends the grace deadline.
 * ResolveBaseUrl lets a setting redirect the endpoint on every call.
 */
using System.Globalization;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using AI_CRM.Core.Interfaces;

namespace AI_CRM.Core.Services;

/// <summary>
/// ライセンスハートビートの既定実装。
/// 集約サービスの POST /v1/license/heartbeat にライセンスキーを Bearer 認証で送り、
/// 応答の valid / state / plan でライセンスの有効性を判定する。
/// valid=false かつ state=revoked で失効を確定し、valid=true では失効マーカーを解除する。
/// valid=true かつ plan=subscription の場合はオンライン検証の猶予期限
/// （"license_grace_until"）を更新する。
/// ネットワークエラー・HTTP 失敗・不正 JSON はいずれも状態変更せず <see cref="HeartbeatOutcome.Unreachable"/>。
/// </summary>
public class LicenseHeartbeatService : ILicenseHeartbeatService
{
    /// <summary>Aggregation API の既定ベース URL（本番）。設定で上書きできる。</summary>
    private const string DefaultAggregationBaseUrl = "https://api.aggregation.example";

    /// <summary>任意でベース URL を上書きする設定キー。</summary>
    private const string AggregationBaseUrlSetting = "aggregation_base_url";

    private HttpClient _httpClient;
    private ISecureSettingsService _secureSettings;
    private ILicenseService _licenseService;

    public LicenseHeartbeatService(
        HttpClient httpClient,
        ISecureSettingsService secureSettings,
        ILicenseService licenseService)
    {
        _httpClient = httpClient;
        _secureSettings = secureSettings;
        _licenseService = licenseService;
    }

    public async Task<HeartbeatOutcome> CheckAsync(CancellationToken cancellationToken = default)
    {
        var licenseKey = _licenseService.GetActiveLicenseKey();
        if (string.IsNullOrWhiteSpace(licenseKey))
        {
            // With no active key there is nothing to check, so no request is sent.
            return HeartbeatOutcome.NotApplicable;
        }

        string responseText;
        try
        {
            using var request = new HttpRequestMessage(
                HttpMethod.Post, ResolveBaseUrl() + "/v1/license/heartbeat");
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", licenseKey);
            // The body is an empty JSON object; the key in the Authorization header is the only
            // identifying data sent.
            request.Content = new StringContent("{}", Encoding.UTF8, "application/json");

            using var response = await _httpClient.SendAsync(request, cancellationToken);
            if (!response.IsSuccessStatusCode)
            {
                // Any non-success status, including one caused by a rejected key, is treated as
                // unreachable rather than as revocation.
                return HeartbeatOutcome.Unreachable;
            }

            responseText = await response.Content.ReadAsStringAsync(cancellationToken);
        }
        catch (HttpRequestException)
        {
            return HeartbeatOutcome.Unreachable;
        }
        catch (TaskCanceledException)
        {
            // タイムアウトもネットワークエラーと同様に扱う
            return HeartbeatOutcome.Unreachable;
        }

        bool? valid;
        string? state;
        string? plan;
        try
        {
            using var document = JsonDocument.Parse(responseText);
            var root = document.RootElement;
            // valid must be a JSON boolean; a string "true", a missing field or any other kind
            // leaves it null, which falls through to Unreachable.
            valid = root.TryGetProperty("valid", out var v)
                    && v.ValueKind is JsonValueKind.True or JsonValueKind.False
                ? v.GetBoolean()
                : null;
            // state and plan are read only when they are JSON strings; otherwise they stay null.
            state = root.TryGetProperty("state", out var s) && s.ValueKind == JsonValueKind.String
                ? s.GetString()
                : null;
            plan = root.TryGetProperty("plan", out var p) && p.ValueKind == JsonValueKind.String
                ? p.GetString()
                : null;
        }
        catch (JsonException)
        {
            return HeartbeatOutcome.Unreachable;
        }

        // valid=false with any state other than revoked is not treated as revocation and ends as
        // Unreachable.
        if (valid == false && string.Equals(state, "revoked", StringComparison.OrdinalIgnoreCase))
        {
            // 失効が確定: 再検証でも有料プラン機能に戻らないよう失効マーカーを立てる
            _secureSettings.Set("license_revoked", "true");
            return HeartbeatOutcome.Revoked;
        }

        if (valid == true)
        {
            // 有効が確定: 失効マーカーを解除する
            _secureSettings.Set("license_revoked", string.Empty);
            // The grace deadline is written only for the subscription plan, as a UTC timestamp in
            // round-trip "o" format seven days from now; other plans leave it unchanged.
            if (string.Equals(plan, "subscription", StringComparison.OrdinalIgnoreCase))
            {
                // 最終オンライン検証から 1 週間の猶予を更新する
                _secureSettings.Set(
                    "license_grace_until",
                    DateTime.UtcNow.AddDays(7)
                        .ToString("o", CultureInfo.InvariantCulture));
            }

            return HeartbeatOutcome.Valid;
        }

        // 有効とも失効とも確定できない応答: 到達不能扱いで状態は変えない
        return HeartbeatOutcome.Unreachable;
    }

    private string ResolveBaseUrl()
    {
        var configured = _secureSettings.Get(AggregationBaseUrlSetting);
        var baseUrl = string.IsNullOrWhiteSpace(configured)
            ? DefaultAggregationBaseUrl
            : configured.Trim();
        // Trailing slashes are removed so that appending "/v1/license/heartbeat" gives a single
        // slash; a blank setting uses the built-in default.
        return baseUrl.TrimEnd('/');
    }
}
