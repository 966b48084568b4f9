/*
 * Decides whether a value in the "Other" SNS field is an account, a note worth keeping or junk.
 * Classify first normalises line breaks, then applies the tests in a fixed order. JSON fragments
 * are junk before anything else. Readable accounts (URLs, @handles, "platform: value" or "value
 * (platform)") come next, and only then empty platform labels and short comma fragments are ruled
 * out. Anything left is Info. SplitLabel, ContainsPlatformWord, IsBarePlatformName and Squash are
 * shared by several of these tests.
 */
using System.Text.RegularExpressions;

namespace AI_CRM.Core.Services;

/// <summary>
/// 「その他」枠の値が意味のあるアカウントかを判定する。
/// 名刺 QR の SNS 行にはアカウント以外の文が入ることがある:
/// JSON 断片、折り返された文、中身のない記号ラベル、カンマで区切られた短い断片など。
/// <see cref="Classify"/> はこれをアカウント（Account）・補足情報（Info）・ジャンク（Junk）に分ける。
/// </summary>
public static class SnsOtherEntryFilter
{
    /// <summary>カンマ断片として断定する最大長（これを超える文字列は断片扱いしない）。</summary>
    private const int FragmentMaxLength = 32;

    /// <summary>アカウントを連想させる SNS・メッセージアプリ名（ラベル付き表記の判定に使う）。</summary>
    private static readonly string[] PlatformWords =
    {
        "instagram", "insta", "facebook", "linkedin", "youtube", "twitter", "x", "tiktok",
        "threads", "telegram", "whatsapp", "wechat", "github", "line", "note", "chatwork",
        "discord", "pinterest", "bluesky", "ameblo", "linktree", "snapchat", "twitch",
        "slack", "skype", "kakaotalk", "weibo", "qiita", "zenn", "wantedly"
    };

    /// <summary>プロトコルなしの直リンク判定に使う SNS ドメイン。</summary>
    private static readonly string[] SnsHosts =
    {
        "instagram.com", "facebook.com", "fb.com", "fb.me", "x.com", "twitter.com",
        "youtube.com", "youtu.be", "linkedin.com", "line.me", "lin.ee", "tiktok.com",
        "threads.net", "threads.com", "note.com", "chatwork.com", "github.com", "lit.link",
        "linktr.ee", "ameblo.jp", "pinterest.com", "pinterest.jp", "t.me", "wa.me", "bsky.app"
    };

    /// <summary>@ 付き単独のアカウント表記。</summary>
    private static readonly Regex HandlePattern = new(
        @"^@[A-Za-z0-9._\-]*[A-Za-z0-9][A-Za-z0-9._\-]*$", RegexOptions.CultureInvariant);

    /// <summary>「SNS名 : 値」の値側として認めるアカウントの形。</summary>
    private static readonly Regex AccountValuePattern = new(
        @"^@?[A-Za-z0-9][A-Za-z0-9._\-/?=&%#~+]*$", RegexOptions.CultureInvariant);

    /// <summary>「値（SNS名）」。</summary>
    private static readonly Regex ParenthesizedPattern = new(
        @"^(?<value>\S+)\s*[(（](?<platform>[^()（）]+)[)）]$", RegexOptions.CultureInvariant);

    /// <summary>QR があることだけを示すラベル。</summary>
    private static readonly Regex QrPlaceholderPattern = new(
        "^(QR|ＱＲ)(コード)?(あり|有り|有|付き|付)?$",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>ドメインらしい文字列（断片判定から外すために使う）。</summary>
    private static readonly Regex DomainLikePattern = new(
        @"[A-Za-z0-9\-]+\.[A-Za-z]{2,}", RegexOptions.CultureInvariant);

    /// <summary>
    /// その他枠に保存する値として意味があるか（<c>Classify == Account</c>）。
    /// </summary>
    public static bool IsWorthStoring(string entry) => Classify(entry) == SnsOtherEntryKind.Account;

    /// <summary>
    /// その他枠の値を、アカウント（Account）・備考へ逃がす補足情報（Info）・捨てる値（Junk）の
    /// 3 区分に分ける。空欄・JSON 断片・中身のない記号ラベル・短い断片は Junk。
    /// </summary>
    /// <param name="entry">その他枠の 1 件。</param>
    public static SnsOtherEntryKind Classify(string? entry)
    {
        if (string.IsNullOrWhiteSpace(entry)) return SnsOtherEntryKind.Junk;

        var normalized = Normalize(entry);
        // The order matters. A JSON piece that holds a URL is junk because it is tested before
        // IsAccount, and "Instagram: @taro" is kept because IsAccount runs before the empty-label
        // test.
        if (IsJsonFragment(normalized)) return SnsOtherEntryKind.Junk;
        if (IsAccount(normalized)) return SnsOtherEntryKind.Account;
        if (IsEmptyPlatformLabel(normalized)) return SnsOtherEntryKind.Junk;
        if (IsCommaFragment(normalized)) return SnsOtherEntryKind.Junk;
        // Leftover text, such as a Japanese sentence, becomes Info so it can be moved to the memo
        // instead of being dropped.
        return SnsOtherEntryKind.Info;
    }

    /// <summary>
    /// 前後の空白を除き、改行（とその前後の空白）を半角空白 1 つに置き換える。
    /// </summary>
    public static string Normalize(string entry)
        => Regex.Replace(entry.Trim(), @"\s*[\r\n]+\s*", " ");

    /// <summary>この値だけでアカウントを読めるか。</summary>
    private static bool IsAccount(string text)
    {
        if (IsHttpUrl(text) || IsSnsHostUrl(text) || HandlePattern.IsMatch(text))
        {
            return true;
        }

        var split = SplitLabel(text);
        if (split.Label != null
            && ContainsPlatformWord(split.Label)
            && IsAccountValue(split.Value)
            && Squash(split.Label) != Squash(split.Value)) // 「Facebook: Facebook」のような空ラベルを除く
        {
            return true;
        }

        var parenthesized = ParenthesizedPattern.Match(text);
        return parenthesized.Success
            && ContainsPlatformWord(parenthesized.Groups["platform"].Value)
            && IsAccountValue(parenthesized.Groups["value"].Value);
    }

    /// <summary>「ラベル: 値」の値側がアカウントの読みか（URL か、SNS ハンドル）。</summary>
    private static bool IsAccountValue(string value)
    {
        if (IsHttpUrl(value) || IsSnsHostUrl(value))
        {
            return true;
        }
        return AccountValuePattern.IsMatch(value)
            && value.TrimStart('@').Length >= 2 // 1 文字だけの値を除く
            && !IsBarePlatformName(value); // 値側も SNS 名だけのものを除く
    }

    /// <summary>http(s) の URL。空白を含む文字列は URL ではないので除外。</summary>
    private static bool IsHttpUrl(string text)
    {
        if (text.Any(char.IsWhiteSpace))
        {
            return false;
        }
        return Uri.TryCreate(text, UriKind.Absolute, out var uri)
            && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps)
            && uri.Host.Contains('.');
    }

    /// <summary>プロトコルなしの SNS ドメイン直下リンク（先頭の www. は無視）。</summary>
    private static bool IsSnsHostUrl(string text)
    {
        if (text.Any(char.IsWhiteSpace))
        {
            return false;
        }
        var t = text.ToLowerInvariant();
        if (t.StartsWith("www.", StringComparison.Ordinal))
        {
            t = t[4..];
        }
        foreach (var host in SnsHosts)
        {
            if (t.StartsWith(host + "/", StringComparison.Ordinal) && t.Length > host.Length + 1)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>JSON 断片（波括弧、<c>"value"</c> / <c>"platform"</c>）。</summary>
    private static bool IsJsonFragment(string text)
        => text.Contains('{') || text.Contains('}')
            || text.Contains("\"value\"", StringComparison.OrdinalIgnoreCase)
            || text.Contains("\"platform\"", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// 中身のない記号ラベル: ラベルと値が同じもの、値が QR の有無だけを示すもの、値が SNS 名だけのもの。
    /// </summary>
    private static bool IsEmptyPlatformLabel(string text)
    {
        var split = SplitLabel(text);
        // Without a label the value is the whole text, so the QR-label and bare-name tests below
        // also catch lone words such as "QRコード" or "Instagram".
        if (split.Label != null && Squash(split.Label) == Squash(split.Value))
        {
            return true;
        }
        // The value is squashed first, so spaces inside "QR コード あり" do not stop the match.
        if (QrPlaceholderPattern.IsMatch(Squash(split.Value)))
        {
            return true;
        }
        return IsBarePlatformName(split.Value);
    }

    /// <summary>
    /// カンマ区切りなどの短い断片。ASCII だけで、<c>:</c> / <c>@</c> / <c>_</c> を含まず、
    /// 英数字を含み、ドメインらしい文字列を含まない短い文字列を断片とみなす。
    /// </summary>
    private static bool IsCommaFragment(string text)
    {
        if (text.Length > FragmentMaxLength)
        {
            return false;
        }
        // Only printable ASCII (space to '~') counts. Any full-width or Japanese character makes
        // the text Info instead.
        if (!text.All(c => c is >= ' ' and <= '~'))
        {
            return false; // 全角を含む文は断片でなく本文
        }
        if (text.IndexOfAny([':', '@', '_']) >= 0)
        {
            return false; // アカウントやラベルの構成要素を含む値はジャンク断定しない
        }
        if (!text.Any(char.IsAsciiLetterOrDigit))
        {
            return false;
        }
        // For example, "abc, def" is junk, while "example.co, jp" is kept as Info because it
        // contains a domain-like run.
        return !DomainLikePattern.IsMatch(text);
    }

    /// <summary>「名称: 値」/「名称：値」を（名称, 値）に分ける。</summary>
    private static (string? Label, string Value) SplitLabel(string text)
    {
        // Both ASCII and full-width colons are accepted, and the first one decides. A colon at the
        // start or end gives no label.
        var splitIndex = text.IndexOfAny([':', '：']);
        if (splitIndex <= 0 || splitIndex == text.Length - 1)
        {
            return (null, text);
        }
        var label = text[..splitIndex].Trim();
        var value = text[(splitIndex + 1)..].Trim();
        if (value.StartsWith("//", StringComparison.Ordinal))
        {
            return (null, text); // プロトコル「https://…」はラベルではない
        }
        return label.Length > 0 && value.Length > 0 ? (label, value) : (null, text);
    }

    /// <summary>文字列に SNS 名・アプリ名が単語として含まれるか。</summary>
    private static bool ContainsPlatformWord(string text)
    {
        var normalized = text.ToLowerInvariant();
        foreach (var word in PlatformWords)
        {
            var index = 0;
            while ((index = normalized.IndexOf(word, index, StringComparison.Ordinal)) >= 0)
            {
                var end = index + word.Length;
                // Only ASCII letters and digits break a word, so "LINE公式" matches "line" and
                // "lineid" does not. For "instagram" the "insta" hit fails at the 'g', and
                // "instagram" itself then matches.
                var leftBoundary = index == 0 || !char.IsAsciiLetterOrDigit(normalized[index - 1]);
                var rightBoundary = end == normalized.Length || !char.IsAsciiLetterOrDigit(normalized[end]);
                if (leftBoundary && rightBoundary)
                {
                    return true;
                }
                // The search moves past a failed hit, so a later standalone occurrence is still
                // found.
                index = end;
            }
        }
        return false;
    }

    /// <summary>値が SNS 名だけか（Instagram・insta・FACEBOOK 等。後ろに英数字が続くものは除く）。</summary>
    private static bool IsBarePlatformName(string value)
    {
        if (value.Contains('@') || value.Contains('/') || value.Contains('.'))
        {
            return false;
        }
        var normalized = value.ToLowerInvariant();
        foreach (var word in PlatformWords)
        {
            if (!normalized.StartsWith(word, StringComparison.Ordinal))
            {
                continue;
            }
            var rest = normalized[word.Length..];
            // Any non-alphanumeric rest counts as bare: "FACEBOOK", "x!" and "LINE公式" are bare,
            // but "line123" is not.
            if (!rest.Any(char.IsAsciiLetterOrDigit))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>空白・全角空白を除いて小文字化する（ラベルと値の比較用）。</summary>
    private static string Squash(string text)
        => new string(text.Where(c => !char.IsWhiteSpace(c) && c != '\u3000').ToArray()).ToLowerInvariant();
}
