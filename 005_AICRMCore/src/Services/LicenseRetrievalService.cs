/*
 * Fetches a product key from the billing server in two steps. RequestCodeAsync asks the server to
 * e-mail a confirmation code, and RedeemCodeAsync exchanges the e-mail address and that code for
 * the key. Both build the endpoint from ResolveBaseUrl and send only the trimmed e-mail (and code)
 * as JSON. Every outcome, whether blank input, network failure, timeout or HTTP error, becomes a
 * RetrievalResult instead of an exception.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using AI_CRM.Core.Interfaces;

namespace AI_CRM.Core.Services;

/// <summary>
/// 聚合ライセンス取得サービス（spec-platform-v2 REQ-PF2-001〜）。
/// 聚合サーバーの /billing/license/* を呼び、productKey(=CRMキー体系)を取得する。
/// 送信はメールアドレスと確認コードのみ。
/// </summary>
public class LicenseRetrievalService : ILicenseRetrievalService
{
    private readonly HttpClient _http;
    private readonly ISecureSettingsService _settings;

    /// <summary>既定の聚合サーバーURL（設定で上書き可）。</summary>
    private const string DefaultBaseUrl = "https://api.license-host.example";

    /// <summary>設定キー: 聚合サーバーURLの上書き。</summary>
    private const string BaseUrlSetting = "aggregation_base_url";

    /// <summary>
    /// Both dependencies are kept as given. The base URL is read from settings on every call, so a
    /// changed override takes effect without recreating the service.
    /// </summary>
    public LicenseRetrievalService(HttpClient httpClient, ISecureSettingsService settings)
    {
        _http = httpClient;
        _settings = settings;
    }

    public async Task<RetrievalResult> RequestCodeAsync(string email, CancellationToken ct = default)
    {
        // Blank input is refused locally before any network call. The second result argument stays
        // null because this step never produces a key.
        if (string.IsNullOrWhiteSpace(email))
            return new RetrievalResult(false, null, "メールアドレスを入力してください。");

        var baseUrl = ResolveBaseUrl();
        HttpResponseMessage response;
        try
        {
            response = await _http.PostAsJsonAsync(
                baseUrl + "/billing/license/request-code",
                new { email = email.Trim() }, ct);
        }
        catch (HttpRequestException)
        {
            return new RetrievalResult(false, null, "サーバーに接続できません。ネットワーク接続をご確認ください。");
        }
        catch (TaskCanceledException)
        {
            // HttpClient reports its own timeout as TaskCanceledException, so a timeout and a
            // cancellation through ct both surface as this same timeout message.
            return new RetrievalResult(false, null, "接続がタイムアウトしました。しばらくしてから再度お試しください。");
        }

        using (response)
        {
            // Only the status code is checked; the response body is never read, and every
            // non-success status gets the same generic message.
            if (response.IsSuccessStatusCode)
                return new RetrievalResult(true, null,
                    "確認コードをメールで送信しました。届いた6桁のコードを入力してください。");

            return new RetrievalResult(false, null,
                "確認コードを送信できませんでした。時間をおいて再度お試しください。");
        }
    }

    public async Task<RetrievalResult> RedeemCodeAsync(string email, string code, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(email))
            return new RetrievalResult(false, null, "メールアドレスを入力してください。");
        if (string.IsNullOrWhiteSpace(code))
            return new RetrievalResult(false, null, "確認コードを入力してください。");

        var baseUrl = ResolveBaseUrl();
        HttpResponseMessage response;
        try
        {
            response = await _http.PostAsJsonAsync(
                baseUrl + "/billing/license/redeem-code",
                new { email = email.Trim(), code = code.Trim() }, ct);
        }
        catch (HttpRequestException)
        {
            return new RetrievalResult(false, null, "サーバーに接続できません。ネットワーク接続をご確認ください。");
        }
        catch (TaskCanceledException)
        {
            return new RetrievalResult(false, null, "接続がタイムアウトしました。しばらくしてから再度お試しください。");
        }

        using (response)
        {
            // The body is read once up front, but only the success branch parses it.
            var body = await response.Content.ReadAsStringAsync(ct);

            if (response.IsSuccessStatusCode)
            {
                string? productKey = null;
                try
                {
                    // Expects a JSON object with a productKey string property. Unparsable JSON and
                    // a missing property both map to the same "could not interpret" result.
                    productKey = JsonDocument.Parse(body).RootElement
                        .GetProperty("productKey").GetString();
                }
                catch (JsonException) { return new RetrievalResult(false, null, "サーバー応答を解釈できませんでした。"); }
                catch (KeyNotFoundException) { return new RetrievalResult(false, null, "サーバー応答を解釈できませんでした。"); }

                // A null or empty productKey counts as failure, so a successful result always
                // carries a non-empty key.
                return string.IsNullOrEmpty(productKey)
                    ? new RetrievalResult(false, null, "ライセンスキーを取得できませんでした。")
                    : new RetrievalResult(true, productKey, null);
            }

            // A 404 is read as "no valid licence for this address". Every other error status is
            // reported as a wrong or expired confirmation code.
            if (response.StatusCode == HttpStatusCode.NotFound)
                return new RetrievalResult(false, null,
                    "有効なライセンスが見つかりませんでした。ご契約状況をご確認ください。");

            return new RetrievalResult(false, null,
                "確認コードが正しくないか、有効期限が切れています。もう一度お試しください。");
        }
    }

    private string ResolveBaseUrl()
    {
        var configured = _settings.Get(BaseUrlSetting);
        var url = string.IsNullOrWhiteSpace(configured) ? DefaultBaseUrl : configured.Trim();
        // Trailing slashes are trimmed because every request path begins with '/'. An override
        // that ends in '/' therefore does not produce a doubled slash.
        return url.TrimEnd('/');
    }
}
