/*
 * Tells which SNS a business-card QR code points to. Only http(s) links on the six platforms'
 * own hosts (or their subdomains and short-link hosts) are recognised; the link itself, trimmed,
 * is the value. Any other text gives null.
 */
using AI_CRM.Core.Domain.Enums;

namespace AI_CRM.Core.Services;

/// <summary>名刺 QR の内容から SNS の種類とアカウント URL を取り出す。</summary>
public static class SnsQrPayloadParser
{
    private static readonly (string Host, SnsKind Kind)[] Hosts =
    [
        ("line.me", SnsKind.Line), ("lin.ee", SnsKind.Line),
        ("facebook.com", SnsKind.Facebook), ("fb.com", SnsKind.Facebook), ("fb.me", SnsKind.Facebook),
        ("instagram.com", SnsKind.Instagram), ("instagr.am", SnsKind.Instagram),
        ("youtube.com", SnsKind.YouTube), ("youtu.be", SnsKind.YouTube),
        ("twitter.com", SnsKind.Twitter), ("x.com", SnsKind.Twitter),
        ("linkedin.com", SnsKind.LinkedIn), ("lnkd.in", SnsKind.LinkedIn),
    ];

    /// <summary>SNS の URL なら (種類, URL)、それ以外は null。</summary>
    public static (SnsKind kind, string value)? Parse(string? payload)
    {
        var text = payload?.Trim();
        if (!Uri.TryCreate(text, UriKind.Absolute, out var uri)
            || (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp))
            return null;

        // "www.instagram.com" and "m.facebook.com" match through the dot-prefixed suffix.
        var host = uri.Host.ToLowerInvariant();
        foreach (var (h, kind) in Hosts)
        {
            if (host == h || host.EndsWith("." + h, StringComparison.Ordinal))
                return (kind, text!);
        }
        return null;
    }
}
