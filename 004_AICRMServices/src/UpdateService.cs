/*
 * Checks the release feed for a newer version. The feed URL is the built-in default unless the
 * update_feed_url setting overrides it (read on every call, like aggregation_base_url for the other
 * clients). The feed answers GET with the latest release as JSON in the releases-API shape:
 * tag_name ("v1.2.3"), body (Markdown notes), html_url (the release page) and assets[] with name
 * and browser_download_url; the asset whose name names this OS (win / mac / linux) is the
 * download. Every failure becomes CheckFailed with a message; nothing is thrown.
 */
using System.Text.Json;
using AI_CRM.Core.Domain.Results;
using AI_CRM.Core.Interfaces;

namespace AI_CRM.Services;

/// <summary>リリース情報を取得して更新の有無を判定する。</summary>
public class UpdateService : IUpdateService
{
    /// <summary>既定のリリース情報 URL（設定で上書き可）。</summary>
    private const string DefaultFeedUrl = "https://releases.crm-relay.example/latest";
    private const string FeedUrlSetting = "update_feed_url";
    private const string DefaultReleasesPageUrl = "https://releases.crm-relay.example/";

    private readonly HttpClient _http;
    private readonly ISecureSettingsService _settings;

    public UpdateService(HttpClient httpClient, ISecureSettingsService settings)
    {
        _http = httpClient;
        _settings = settings;
    }

    public string ReleasesPageUrl => DefaultReleasesPageUrl;

    public async Task<UpdateCheckResult> CheckForUpdatesAsync(Version current)
    {
        var currentVersion = Normalize(current);
        try
        {
            var configured = _settings.Get(FeedUrlSetting);
            var feedUrl = string.IsNullOrWhiteSpace(configured) ? DefaultFeedUrl : configured.Trim();
            using var request = new HttpRequestMessage(HttpMethod.Get, feedUrl);
            request.Headers.UserAgent.ParseAdd("AI-CRM/" + currentVersion);
            using var response = await _http.SendAsync(request);
            response.EnsureSuccessStatusCode();

            using var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
            var root = doc.RootElement;
            var tag = root.GetProperty("tag_name").GetString() ?? string.Empty;
            if (!Version.TryParse(tag.TrimStart('v', 'V'), out var parsed))
                throw new FormatException($"バージョン表記を読めません: {tag}");
            var latest = Normalize(parsed);

            var osTag = OperatingSystem.IsWindows() ? "win" : OperatingSystem.IsMacOS() ? "mac" : "linux";
            string? downloadUrl = null;
            if (root.TryGetProperty("assets", out var assets) && assets.ValueKind == JsonValueKind.Array)
            {
                foreach (var asset in assets.EnumerateArray())
                {
                    if (asset.TryGetProperty("name", out var name) && (name.GetString() ?? "").Contains(osTag, StringComparison.OrdinalIgnoreCase)
                        && asset.TryGetProperty("browser_download_url", out var url))
                    {
                        downloadUrl = url.GetString();
                        break;
                    }
                }
            }

            return new UpdateCheckResult
            {
                IsUpdateAvailable = latest > currentVersion,
                LatestVersion = latest.ToString(),
                CurrentVersion = currentVersion.ToString(),
                ReleaseNotes = root.TryGetProperty("body", out var body) ? body.GetString() : null,
                DownloadUrl = downloadUrl,
                ReleasesPageUrl = root.TryGetProperty("html_url", out var page) ? page.GetString() ?? ReleasesPageUrl : ReleasesPageUrl,
            };
        }
        catch (Exception ex)
        {
            return new UpdateCheckResult
            {
                CheckFailed = true,
                ErrorMessage = ex is HttpRequestException or TaskCanceledException
                    ? "更新情報のサーバーに接続できませんでした。"
                    : "更新情報を読み取れませんでした。",
                CurrentVersion = currentVersion.ToString(),
                ReleasesPageUrl = ReleasesPageUrl,
            };
        }
    }

    /// <summary>比較と表示を 3 桁（major.minor.build）にそろえる。</summary>
    private static Version Normalize(Version v) => new(v.Major, Math.Max(v.Minor, 0), Math.Max(v.Build, 0));
}
