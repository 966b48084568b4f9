/*
 * Sends mail and reads relay status and suppressed addresses through the aggregation server,
 * authenticating every request with the active license key as a Bearer token. Each public method
 * first checks for a key, then resolves the base URL from secure settings, then sends with a
 * deadline of the caller's token plus thirty seconds. Network failures, timeouts and malformed
 * JSON are turned into negative results rather than thrown, so callers branch on return values.
 * The status and configured checks call the same endpoint and read the same "configured" flag.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using AI_CRM.Core.Interfaces;

namespace AI_CRM.Core.Services;

/// <summary>
/// Forwards transactional emails to the aggregation server, authenticating
/// the request with the license key. The app itself holds no mail-provider
/// credential.
/// </summary>
public class MailRelayClient : IMailRelayClient
{
    private readonly HttpClient _httpClient;
    private readonly ISecureSettingsService _secureSettings;
    private readonly ILicenseService _licenseService;

    /// <summary>
    /// Used whenever the stored setting is blank or whitespace; ResolveAggregationBaseUrl trims it
    /// the same way as a stored value.
    /// </summary>
    private const string DefaultAggregationBaseUrl = "https://api.crm-relay.example";
    /// <summary>
    /// ManualLinkService reads the same key, so changing this setting redirects both clients.
    /// </summary>
    private const string AggregationBaseUrlSetting = "aggregation_base_url";
    private const int DefaultTimeoutSeconds = 30;

    public MailRelayClient(
        HttpClient httpClient,
        ISecureSettingsService secureSettings,
        ILicenseService licenseService)
    {
        _httpClient = httpClient;
        _secureSettings = secureSettings;
        _licenseService = licenseService;
    }

    /// <summary>
    /// Returns true only when the server answers with a success status and the JSON root has
    /// "configured" as the literal true; a string "true" or the number 1 counts as false.
    /// </summary>
    public async Task<bool> IsConfiguredAsync(CancellationToken ct = default)
    {
        var licenseKey = _licenseService.GetActiveLicenseKey();
        // With no license key no request is made, so an unlicensed install never reaches the
        // server.
        if (string.IsNullOrWhiteSpace(licenseKey)) return false;

        try
        {
            var baseUrl = ResolveAggregationBaseUrl();
            using var request = new HttpRequestMessage(HttpMethod.Get, baseUrl + "/v1/mail/status");
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", licenseKey);

            // Linking keeps the caller's cancellation while adding the thirty-second deadline;
            // either one surfaces as TaskCanceledException and is caught below.
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            cts.CancelAfter(TimeSpan.FromSeconds(DefaultTimeoutSeconds));
            using var response = await _httpClient.SendAsync(request, cts.Token);
            if (!response.IsSuccessStatusCode) return false;

            using var doc = System.Text.Json.JsonDocument.Parse(await response.Content.ReadAsStringAsync(ct));
            return doc.RootElement.TryGetProperty("configured", out var configured)
                   && configured.ValueKind == System.Text.Json.JsonValueKind.True;
        }
        catch (HttpRequestException)
        {
            return false;
        }
        catch (TaskCanceledException)
        {
            return false;
        }
        catch (System.Text.Json.JsonException)
        {
            return false;
        }
    }

    /// <summary>
    /// Uses the same endpoint and flag as IsConfiguredAsync and adds the sender address; every
    /// failure path yields (false, null).
    /// </summary>
    public async Task<MailRelayStatus> GetStatusAsync(CancellationToken ct = default)
    {
        var licenseKey = _licenseService.GetActiveLicenseKey();
        if (string.IsNullOrWhiteSpace(licenseKey))
            return new MailRelayStatus(false, null);

        try
        {
            var baseUrl = ResolveAggregationBaseUrl();
            using var request = new HttpRequestMessage(HttpMethod.Get, baseUrl + "/v1/mail/status");
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", licenseKey);

            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            cts.CancelAfter(TimeSpan.FromSeconds(DefaultTimeoutSeconds));
            using var response = await _httpClient.SendAsync(request, cts.Token);
            if (!response.IsSuccessStatusCode) return new MailRelayStatus(false, null);

            using var doc = System.Text.Json.JsonDocument.Parse(await response.Content.ReadAsStringAsync(ct));
            var configured = doc.RootElement.TryGetProperty("configured", out var conf)
                             && conf.ValueKind == System.Text.Json.JsonValueKind.True;
            // The address is read only when configured is true, so a body of
            // {"configured":false,"fromAddress":"x"} still gives a null address.
            var fromAddress = configured
                && doc.RootElement.TryGetProperty("fromAddress", out var fa)
                && fa.ValueKind == System.Text.Json.JsonValueKind.String
                ? fa.GetString()
                : null;

            return new MailRelayStatus(configured, fromAddress);
        }
        catch (HttpRequestException)
        {
            return new MailRelayStatus(false, null);
        }
        catch (TaskCanceledException)
        {
            return new MailRelayStatus(false, null);
        }
        catch (System.Text.Json.JsonException)
        {
            return new MailRelayStatus(false, null);
        }
    }

    /// <summary>
    /// Any failure, missing key or malformed body yields an empty list, so an empty result can mean
    /// either that nothing is suppressed or that the lookup did not succeed.
    /// </summary>
    public async Task<IReadOnlyList<MailSuppression>> GetSuppressionsAsync(CancellationToken ct = default)
    {
        var licenseKey = _licenseService.GetActiveLicenseKey();
        if (string.IsNullOrWhiteSpace(licenseKey))
            return Array.Empty<MailSuppression>();

        try
        {
            var baseUrl = ResolveAggregationBaseUrl();
            using var request = new HttpRequestMessage(HttpMethod.Get, baseUrl + "/v1/mail/suppressions");
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", licenseKey);

            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            cts.CancelAfter(TimeSpan.FromSeconds(DefaultTimeoutSeconds));
            using var response = await _httpClient.SendAsync(request, cts.Token);
            if (!response.IsSuccessStatusCode) return Array.Empty<MailSuppression>();

            using var doc = System.Text.Json.JsonDocument.Parse(await response.Content.ReadAsStringAsync(ct));
            // The root must hold a "suppressions" array; a missing property or any other kind
            // returns an empty list.
            if (!doc.RootElement.TryGetProperty("suppressions", out var items)
                || items.ValueKind != System.Text.Json.JsonValueKind.Array)
                return Array.Empty<MailSuppression>();

            var result = new List<MailSuppression>();
            foreach (var item in items.EnumerateArray())
            {
                var hash = item.TryGetProperty("emailHash", out var h) && h.ValueKind == System.Text.Json.JsonValueKind.String ? h.GetString() : null;
                var reason = item.TryGetProperty("reason", out var r) && r.ValueKind == System.Text.Json.JsonValueKind.String ? r.GetString() : null;
                // Hash and reason are required and the masked address is optional. For example,
                // {"emailHash":"a"} with no reason is skipped, while
                // {"emailHash":"a","reason":"b"} is kept with a null masked address.
                if (string.IsNullOrEmpty(hash) || string.IsNullOrEmpty(reason)) continue;
                var masked = item.TryGetProperty("emailMasked", out var m) && m.ValueKind == System.Text.Json.JsonValueKind.String ? m.GetString() : null;
                result.Add(new MailSuppression(hash, masked, reason));
            }
            return result;
        }
        catch (HttpRequestException) { return Array.Empty<MailSuppression>(); }
        catch (TaskCanceledException) { return Array.Empty<MailSuppression>(); }
        catch (System.Text.Json.JsonException) { return Array.Empty<MailSuppression>(); }
    }

    /// <summary>
    /// Unlike the read methods, this returns a reason code: "no_license_key" before any request,
    /// "network_error" for transport failures, and otherwise the server's "error" string.
    /// </summary>
    public async Task<MailRelaySendResult> SendAsync(
        string to,
        string subject,
        string? html,
        string? text,
        CancellationToken ct = default)
    {
        var licenseKey = _licenseService.GetActiveLicenseKey();
        if (string.IsNullOrWhiteSpace(licenseKey))
            return new MailRelaySendResult(false, null, "no_license_key");

        var baseUrl = ResolveAggregationBaseUrl();
        // The anonymous object serializes with the lowercase property names to, subject, html and
        // text; a null html or text is written as a JSON null.
        var payload = new { to, subject, html, text };

        // Declared outside the try so the try covers only the sending step; the response is
        // disposed by the using block below on every return path.
        HttpResponseMessage response;
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, baseUrl + "/v1/mail/send");
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", licenseKey);
            request.Content = new StringContent(
                System.Text.Json.JsonSerializer.Serialize(payload),
                System.Text.Encoding.UTF8,
                "application/json");

            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            cts.CancelAfter(TimeSpan.FromSeconds(DefaultTimeoutSeconds));
            response = await _httpClient.SendAsync(request, cts.Token);
        }
        catch (HttpRequestException)
        {
            return new MailRelaySendResult(false, null, "network_error");
        }
        catch (TaskCanceledException)
        {
            return new MailRelaySendResult(false, null, "network_error");
        }

        using (response)
        {
            if (response.IsSuccessStatusCode)
            {
                var body = await response.Content.ReadAsStringAsync(ct);
                // A success without a string "messageId" still counts as sent, with a null id.
                var messageId = ExtractStringField(body, "messageId");
                return new MailRelaySendResult(true, messageId, null);
            }

            var errorBody = await SafeReadBodyAsync(response, ct);
            // A failure body such as {"error":"some_code"} returns "some_code"; an unreadable,
            // empty or non-JSON body falls back to "network_error".
            var errorCode = ExtractStringField(errorBody, "error") ?? "network_error";
            return new MailRelaySendResult(false, null, errorCode);
        }
    }

    /// <summary>
    /// Trims surrounding whitespace, then strips all trailing slashes, so appending a path
    /// beginning with "/v1/" never produces a double slash.
    /// </summary>
    private string ResolveAggregationBaseUrl()
    {
        var raw = _secureSettings.Get(AggregationBaseUrlSetting);
        var url = string.IsNullOrWhiteSpace(raw) ? DefaultAggregationBaseUrl : raw.Trim();
        return url.TrimEnd('/');
    }

    /// <summary>
    /// Only IOException while reading becomes null, which ExtractStringField then treats as an
    /// absent body.
    /// </summary>
    private static async Task<string?> SafeReadBodyAsync(HttpResponseMessage response, CancellationToken ct)
    {
        try
        {
            return await response.Content.ReadAsStringAsync(ct);
        }
        catch (IOException)
        {
            return null;
        }
    }

    /// <summary>
    /// Returns null for an empty body, invalid JSON, a missing field or a non-string value, so
    /// callers only need a null check.
    /// </summary>
    private static string? ExtractStringField(string? body, string fieldName)
    {
        if (string.IsNullOrEmpty(body)) return null;
        try
        {
            using var doc = System.Text.Json.JsonDocument.Parse(body);
            return doc.RootElement.TryGetProperty(fieldName, out var prop)
                   && prop.ValueKind == System.Text.Json.JsonValueKind.String
                ? prop.GetString()
                : null;
        }
        catch (System.Text.Json.JsonException)
        {
            return null;
        }
    }
}
