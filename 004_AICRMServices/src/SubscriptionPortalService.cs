/*
 * Asks the aggregation server for a sign-in link to the subscription management page. The base URL
 * is aggregation_base_url (read on every call) or the built-in default; the request is
 * POST /billing/portal with the active licence key as a Bearer token, and the answer is JSON
 * {"url": "..."} whose value must be an http(s) URL. Every outcome becomes a PortalResult with a
 * Japanese message instead of an exception.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text.Json;
using AI_CRM.Core.Interfaces;

namespace AI_CRM.Services;

/// <summary>サブスクリプション管理ページ（請求ポータル）の URL を取得する。</summary>
public class SubscriptionPortalService : ISubscriptionPortalService
{
    private const string DefaultBaseUrl = "https://api.crm-relay.example";
    private const string BaseUrlSetting = "aggregation_base_url";
    private const string UnreadableMessage = "サーバー応答を解釈できませんでした。";

    private readonly HttpClient _http;
    private readonly ISecureSettingsService _settings;
    private readonly ILicenseService _license;

    public SubscriptionPortalService(HttpClient httpClient, ISecureSettingsService settings, ILicenseService license)
    {
        _http = httpClient;
        _settings = settings;
        _license = license;
    }

    public async Task<PortalResult> GetPortalUrlAsync()
    {
        var licenseKey = _license.GetActiveLicenseKey();
        if (string.IsNullOrWhiteSpace(licenseKey))
            return new PortalResult(false, string.Empty, "ライセンスキーが登録されていません。");

        var configured = _settings.Get(BaseUrlSetting);
        var baseUrl = (string.IsNullOrWhiteSpace(configured) ? DefaultBaseUrl : configured.Trim()).TrimEnd('/');
        HttpResponseMessage response;
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, baseUrl + "/billing/portal");
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", licenseKey);
            response = await _http.SendAsync(request);
        }
        catch (HttpRequestException)
        {
            return new PortalResult(false, string.Empty, "サーバーに接続できません。インターネットにつながっているかご確認ください。");
        }
        catch (TaskCanceledException)
        {
            return new PortalResult(false, string.Empty, "接続がタイムアウトしました。しばらくしてから再度お試しください。");
        }

        using (response)
        {
            if (!response.IsSuccessStatusCode)
            {
                return new PortalResult(false, string.Empty, response.StatusCode is HttpStatusCode.PaymentRequired or HttpStatusCode.Forbidden or HttpStatusCode.NotFound
                    ? "お支払い中のサブスクリプションが見つかりませんでした。"
                    : "サブスクリプション管理ページを開けませんでした。時間をおいて再度お試しください。");
            }

            try
            {
                using var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
                var url = doc.RootElement.GetProperty("url").GetString();
                return Uri.TryCreate(url, UriKind.Absolute, out var uri) && (uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeHttp)
                    ? new PortalResult(true, url!, string.Empty)
                    : new PortalResult(false, string.Empty, UnreadableMessage);
            }
            catch (Exception ex) when (ex is JsonException or KeyNotFoundException or InvalidOperationException)
            {
                return new PortalResult(false, string.Empty, UnreadableMessage);
            }
        }
    }
}
