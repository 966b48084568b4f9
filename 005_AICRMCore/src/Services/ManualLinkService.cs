/*
 * Gets a link to the manual for users whose license is active or in trial, and returns a
 * ManualLinkResult holding either the URL or a user-facing Japanese message. Entitlement is
 * checked locally first. The request then carries one credential: a Bearer license key when
 * active, or the machine fingerprint in X-Device-Id during trial. Server replies are mapped to
 * messages, and a URL is accepted only when it is an absolute http or https address.
 */
using System.Net.Http.Headers;
using System.Text.Json;
using AI_CRM.Core.Domain.Results;
using AI_CRM.Core.Interfaces;

namespace AI_CRM.Core.Services;

/// <summary>
/// 契約中・試用中（AI_CRM.Core.Domain.Results.LicenseState.Trial）
/// はマニュアルのリンクを取得できます。
/// 契約中は Authorization: Bearer（有効なライセンスキー）、
/// 試用中は X-Device-Id で提示します。
/// 失効・期限切れは認可されません。
/// </summary>
public class ManualLinkService : IManualLinkService
{
    private readonly HttpClient _httpClient;
    private readonly ISecureSettingsService _settings;
    private readonly ILicenseService _license;
    private readonly IMachineIdentityService _machine;

    private const string DefaultBaseUrl = "https://api.crm-relay.example";
    private const string BaseUrlSetting = "aggregation_base_url";

    /// <summary>
    /// Shown both when the local check fails and when the server answers 403, so the user sees the
    /// same wording either way.
    /// </summary>
    internal const string NotEntitledMessage =
        "マニュアルは、ご契約中または試用期間中の方がご覧いただけます。";

    public ManualLinkService(
        HttpClient httpClient,
        ISecureSettingsService settings,
        ILicenseService license,
        IMachineIdentityService machine)
    {
        _httpClient = httpClient;
        _settings = settings;
        _license = license;
        _machine = machine;
    }

    public async Task<ManualLinkResult> GetManualUrlAsync(CancellationToken cancellationToken = default)
    {
        var status = _license.GetStatus();
        var licenseKey = _license.GetActiveLicenseKey();
        // Active requires a non-blank key as well. Active with a blank key, and any state other
        // than Active or Trial, is refused before any network call.
        var isActive = status.State == LicenseState.Active && !string.IsNullOrWhiteSpace(licenseKey);
        var isTrial = status.State == LicenseState.Trial;

        if (!isActive && !isTrial)
        {
            return new ManualLinkResult(false, null, NotEntitledMessage);
        }

        var rawBaseUrl = _settings.Get(BaseUrlSetting);
        // Same resolution as MailRelayClient: blank falls back to the default, then the value is
        // trimmed and trailing slashes are removed.
        var baseUrl = (string.IsNullOrWhiteSpace(rawBaseUrl) ? DefaultBaseUrl : rawBaseUrl.Trim()).TrimEnd('/');
        HttpResponseMessage response;
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, baseUrl + "/v1/manual/link");
            if (isActive)
            {
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", licenseKey!);
            }
            else
            {
                request.Headers.Add("X-Device-Id", _machine.GetFingerprint());
            }
            // No deadline of its own is added here, so TaskCanceledException from the HttpClient's
            // own timeout or from the caller's token both map to the timeout message.
            response = await _httpClient.SendAsync(request, cancellationToken);
        }
        catch (HttpRequestException)
        {
            return new ManualLinkResult(false, null,
                "サーバーに接続できません。インターネットにつながっているかご確認ください。");
        }
        catch (TaskCanceledException)
        {
            return new ManualLinkResult(false, null,
                "接続がタイムアウトしました。しばらくしてから再度お試しください。");
        }

        using (response)
        {
            // The body is read before the status check, so an error status also reads its body,
            // which is then unused.
            var body = await response.Content.ReadAsStringAsync(cancellationToken);

            if (response.IsSuccessStatusCode)
            {
                try
                {
                    var doc = JsonDocument.Parse(body);
                    // GetProperty throws KeyNotFoundException when "url" is absent, and a
                    // non-object root or a non-string value throws InvalidOperationException; both
                    // are caught below.
                    var url = doc.RootElement.GetProperty("url").GetString();
                    // A null, relative or non-web value such as a file-scheme URI is reported as
                    // not retrieved rather than handed back to be opened.
                    if (IsHttpUrl(url))
                    {
                        return new ManualLinkResult(true, url, null);
                    }
                    return new ManualLinkResult(false, null, "マニュアルのURLを取得できませんでした。");
                }
                catch (JsonException)
                {
                    return new ManualLinkResult(false, null, "サーバー応答を解釈できませんでした。");
                }
                catch (Exception ex) when (
                    ex is KeyNotFoundException or InvalidOperationException)
                {
                    return new ManualLinkResult(false, null, "サーバー応答を解釈できませんでした。");
                }
            }

            // Only 403 is treated as not entitled; every other error status gets the generic retry
            // message.
            if (response.StatusCode == System.Net.HttpStatusCode.Forbidden)
            {
                return new ManualLinkResult(false, null, NotEntitledMessage);
            }

            return new ManualLinkResult(false, null,
                "マニュアルを開けませんでした。時間をおいて再度お試しください。");
        }
    }

    internal static bool IsHttpUrl(string? url) =>
        Uri.TryCreate(url, UriKind.Absolute, out var uri) &&
        (uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeHttp);
}
