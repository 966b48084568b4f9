/*
 * Reads the inbox root from the mobile_inbox_path setting, trimmed and unquoted the way the
 * settings screen saves it. An empty setting means no inbox, reported as null so that nothing is
 * resolved under the working directory.
 */
using AI_CRM.Core.Interfaces;
using AI_CRM.Core.Interfaces.MobileInbox;

namespace AI_CRM.Services.MobileInbox;

/// <summary>Resolves the configured mobile inbox folder.</summary>
public sealed class MobileInboxPathResolver : IMobileInboxPathResolver
{
    /// <summary>Settings key of the inbox folder.</summary>
    public const string SettingKey = "mobile_inbox_path";

    private readonly ISecureSettingsService _settings;

    public MobileInboxPathResolver(ISecureSettingsService settings)
    {
        _settings = settings;
    }

    /// <inheritdoc />
    public string? GetInboxRoot() => Normalize(_settings.Get(SettingKey));

    /// <inheritdoc />
    public bool IsConfigured => GetInboxRoot() is not null;

    /// <summary>Trims spaces, then surrounding quotes; an empty result is null.</summary>
    internal static string? Normalize(string? configured)
    {
        var path = configured?.Trim().Trim('"');
        return string.IsNullOrEmpty(path) ? null : path;
    }
}
