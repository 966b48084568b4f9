/*
 * Serializes a customer into vCard 3.0 text and a department group into a group vCard, and reads
 * group cards back. Build and BuildGroup write CRLF-terminated lines into a StringBuilder and pass
 * every text value through EscapeText. Only the PHOTO line is length-folded, through
 * AppendFoldedLine. On the read side, IsGroupVCard and ParseGroup share one pipeline: UnfoldLines
 * rejoins folded lines, SplitProperty splits each line into a name and a raw value, and
 * UnescapeText reverses EscapeText. ExtractUidFromHref recovers a UID from the file-name part of a
 * resource href, and no member keeps state, so calls may come in any order.
 */
using System.Text;
using AI_CRM.Core.Domain.Entities;

namespace AI_CRM.Core.Services;

/// <summary>
/// Customer エンティティを iPhone と相互運用可能な vCard 3.0 形式にシリアライズする静的ビルダー。
/// 副作用なし（DB / I/O なし）で、単体テストから直接検証できる。
/// </summary>
public static class VCardBuilder
{
    /// <summary>
    /// Ends every emitted line. UnfoldLines also reduces this sequence to LF before splitting, so
    /// cards built here parse back line by line.
    /// </summary>
    private const string Crlf = "\r\n";

    /// <summary>
    /// 顧客エンティティから vCard 文字列を生成する。
    /// プロパティの出力順は N, FN, X-PHONETIC-LAST-NAME, X-PHONETIC-FIRST-NAME,
    /// ORG/TITLE, EMAIL, TEL, ADR, PHOTO, UID, END:VCARD の順で固定する
    /// （キーワード含有検査を安定させるため）。
    /// </summary>
    /// <param name="c">対象顧客</param>
    /// <param name="uid">
    /// 確定済みの UID。採番（Update 内で uid ?? Guid.NewGuid）はサーバ段の責務であり、
    /// VCardBuilder は UID を生成しない純粋なシリアライザに留める。
    /// </param>
    /// <param name="photoJpeg">顔写真 JPEG。null または空ならスキップ。</param>
    public static string Build(Customer c, string uid, byte[]? photoJpeg = null)
    {
        var builder = new StringBuilder();

        builder.Append("BEGIN:VCARD").Append(Crlf);
        builder.Append("VERSION:3.0").Append(Crlf);

        // N: 姓;名;;; — 連絡先 App の名前表示品質が高い形式。FirstName 等は null 安全に扱う。
        builder.Append("N:")
            .Append(EscapeText(c.LastName))
            .Append(';')
            .Append(EscapeText(c.FirstName))
            .Append(";;;")
            .Append(Crlf);

        // FN: 「姓 名」（スペース区切り）— 表示名として使われる。
        var fullName = (c.LastName + " " + c.FirstName).Trim();
        // Trim covers a missing half of the name: LastName "A" with FirstName null concatenates to
        // "A " and becomes "A", so no stray space reaches FN.
        builder.Append("FN:").Append(EscapeText(fullName)).Append(Crlf);

        // フリガナは入力された場合のみ X-PHONETIC プロパティを出力する。
        if (!string.IsNullOrWhiteSpace(c.LastNameKana))
        {
            builder.Append("X-PHONETIC-LAST-NAME:").Append(EscapeText(c.LastNameKana)).Append(Crlf);
        }
        if (!string.IsNullOrWhiteSpace(c.FirstNameKana))
        {
            builder.Append("X-PHONETIC-FIRST-NAME:").Append(EscapeText(c.FirstNameKana)).Append(Crlf);
        }

        // 会社は必須ではない。Company が null ならスキップし、入力された場合のみ
        // Title（肩書き、Person.Title）も任意で出力する。
        if (!string.IsNullOrWhiteSpace(c.Company))
        {
            builder.Append("ORG:").Append(EscapeText(c.Company)).Append(Crlf);
            // TITLE is checked only inside the Company branch, so a title without a company is
            // never written.
            if (!string.IsNullOrWhiteSpace(c.Title))
            {
                builder.Append("TITLE:").Append(EscapeText(c.Title)).Append(Crlf);
            }
        }

        // EMAIL は空でない値のみ出力し、Inbound で「Email 空白のメール」を作らない。
        foreach (var email in c.EmailAddresses ?? new List<EmailAddress>())
        {
            if (!string.IsNullOrWhiteSpace(email.Value))
            {
                builder.Append("EMAIL;TYPE=INTERNET:").Append(EscapeText(email.Value)).Append(Crlf);
            }
        }

        // PhoneType の分岐には依存せず、携帯に TYPE=CELL を機械的に付与しない。
        foreach (var phone in c.PhoneNumbers ?? new List<PhoneNumber>())
        {
            if (!string.IsNullOrWhiteSpace(phone.Value))
            {
                // EscapeText still runs on phone values, so a ';' or ',' inside a number is
                // escaped and cannot split the value into extra components.
                builder.Append("TEL;TYPE=VOICE:").Append(EscapeText(phone.Value)).Append(Crlf);
            }
        }

        if (!string.IsNullOrWhiteSpace(c.Address))
        {
            // The address fills only the street slot of the seven ADR components, with two empty
            // slots before it and four after. EscapeText turns any ';' in it into '\;', so a
            // multi-part address stays in that one slot.
            builder.Append("ADR;TYPE=WORK:;;").Append(EscapeText(c.Address)).Append(";;;;").Append(Crlf);
        }

        // The pattern needs a non-null array with at least one byte, so both null and an empty
        // array skip PHOTO.
        if (photoJpeg is { Length: > 0 })
        {
            // Base64 output contains no characters that EscapeText would change, so none is
            // applied. Base64 of a photo usually runs past 75 characters, which is why this is the
            // one line sent through folding.
            AppendFoldedLine(builder, "PHOTO;ENCODING=b;TYPE=JPEG:" + Convert.ToBase64String(photoJpeg));
        }

        builder.Append("UID:").Append(EscapeText(uid)).Append(Crlf);
        builder.Append("END:VCARD").Append(Crlf);

        return builder.ToString();
    }

    /// <summary>
    /// グループ vCard（X-ADDRESSBOOKSERVER-KIND:group、部署 / Department 相当）を生成する。
    /// 空メンバー（0 件）でも正常に出力する。
    /// プロパティの出力順は N, FN, X-ADDRESSBOOKSERVER-KIND,
    /// X-ADDRESSBOOKSERVER-MEMBER×n, UID, END:VCARD の順で固定する
    /// （ParseGroup による再パースや特性文字列検査を安定させるため）。
    /// </summary>
    /// <param name="groupName">部署名。N / FN の双方に同一値を出力する。</param>
    /// <param name="uid">事前採番済みの確定 UID（サーバ採番は行わない）。</param>
    /// <param name="memberUids">
    /// グループに属する個人連絡先の UID 群。各要素は X-ADDRESSBOOKSERVER-MEMBER
    /// の行に urn:uuid: プレフィックス付きで 1 行ずつ出力し、空白のみの要素は除外する。
    /// 0 件の場合は MEMBER 行を出力しない。
    /// </param>
    /// <remarks>
    /// 戻り値の末尾は "\r\n"（END:VCARD の直後）を保証する。
    /// </remarks>
    public static string BuildGroup(string groupName, string uid, IEnumerable<string> memberUids)
    {
        var builder = new StringBuilder();

        builder.Append("BEGIN:VCARD").Append(Crlf);
        builder.Append("VERSION:3.0").Append(Crlf);

        // The whole group name goes into the first N component, followed by four empty ones. N and
        // FN carry the same escaped value, and ParseGroup reads the name back from FN.
        builder.Append("N:").Append(EscapeText(groupName)).Append(";;;;").Append(Crlf);
        builder.Append("FN:").Append(EscapeText(groupName)).Append(Crlf);

        builder.Append("X-ADDRESSBOOKSERVER-KIND:group").Append(Crlf);

        // memberUids is enumerated directly, so it must be non-null. Members keep the caller's
        // order, and a duplicate is written as many times as it appears.
        foreach (var memberUid in memberUids)
        {
            if (string.IsNullOrWhiteSpace(memberUid))
            {
                continue;
            }
            // Each member becomes a urn:uuid: reference, which ParseGroup strips again. For member
            // "m1" the line is "X-ADDRESSBOOKSERVER-MEMBER:urn:uuid:m1".
            builder.Append("X-ADDRESSBOOKSERVER-MEMBER:urn:uuid:")
                .Append(EscapeText(memberUid))
                .Append(Crlf);
        }

        builder.Append("UID:").Append(EscapeText(uid)).Append(Crlf);
        builder.Append("END:VCARD").Append(Crlf);

        return builder.ToString();
    }

    /// <summary>
    /// vCard 本文がグループ表現（X-ADDRESSBOOKSERVER-KIND の値が "group"）かを判定する。
    /// 判定不能（空文字など）は個人扱い（false）に寄せる。
    /// Kind プロパティの鍵の一致は OrdinalIgnoreCase、値の照合も大文字小文字を区別せず
    /// 前後の空白を trim した上で行う。
    /// </summary>
    /// <remarks>
    /// 行折り返しを先に解除してから走査する。
    /// </remarks>
    public static bool IsGroupVCard(string? vcardText)
    {
        // Null and empty text both answer false without scanning.
        if (string.IsNullOrEmpty(vcardText))
        {
            return false;
        }

        foreach (var line in UnfoldLines(vcardText))
        {
            // SplitProperty drops parameters, so "X-ADDRESSBOOKSERVER-KIND;X=1:group" still
            // matches here.
            var (key, value) = SplitProperty(line);
            if (!key.Equals("X-ADDRESSBOOKSERVER-KIND", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }
            // The first kind line whose trimmed value is group decides, so "  Group " matches. Any
            // other kind value moves on to the next line, and the method returns false if none
            // matches.
            if (value.Trim().Equals("group", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// グループ vCard 本文を (部署名, メンバー UID 群) にパースする（BuildGroup の再パース用）。
    /// 部署名は FN の展開済み値（行折り返し解除・\n / \\ / \, / \; のアンエスケープ後）、
    /// UID は X-ADDRESSBOOKSERVER-MEMBER の urn:uuid: プレフィックスを除去した値を採る。
    /// </summary>
    /// <remarks>
    /// I/O・副作用なし。
    /// グループ判定の偽陽性は呼び出し側が IsGroupVCard を先に確かめることで防ぐ。
    /// </remarks>
    public static (string DepartmentName, List<string> MemberUids) ParseGroup(string vcardText)
    {
        var departmentName = string.Empty;
        var memberUids = new List<string>();

        // Empty input gives an empty name and an empty member list rather than an exception.
        if (string.IsNullOrEmpty(vcardText))
        {
            return (departmentName, memberUids);
        }

        foreach (var line in UnfoldLines(vcardText))
        {
            var (property, raw) = SplitProperty(line);

            // If several FN lines occur, the last one wins, because each assignment overwrites the
            // previous name.
            if (property.Equals("FN", StringComparison.OrdinalIgnoreCase))
            {
                departmentName = UnescapeText(raw.Trim());
            }
            else if (property.Equals(
                "X-ADDRESSBOOKSERVER-MEMBER", StringComparison.OrdinalIgnoreCase))
            {
                // Unescaping runs before the prefix check and undoes the EscapeText that
                // BuildGroup applied. For example, raw "urn:uuid:m1" yields "m1", while a value
                // without the prefix is kept whole.
                var member = UnescapeText(raw.Trim());
                const string Prefix = "urn:uuid:";
                if (member.StartsWith(Prefix, StringComparison.OrdinalIgnoreCase))
                {
                    member = member[Prefix.Length..];
                }
                // A bare "urn:uuid:" leaves an empty string, which is skipped so no empty UID
                // enters the list. Duplicates are not removed.
                if (member.Length > 0)
                {
                    memberUids.Add(member);
                }
            }
        }

        return (departmentName, memberUids);
    }

    /// <summary>
    /// vCard 本文を行単位の物理行配列にする。CRLF で分割し、先頭がスペースまたは水平タブで
    /// 始まる継続行（RFC 6350 §3.2 の行折り返し）を前行末尾に連結する。空行は除去する。
    /// </summary>
    private static List<string> UnfoldLines(string vcardText)
    {
        var unfolded = new List<string>();
        // CRLF is reduced to LF first, then any remaining lone CR becomes LF, so all three
        // line-ending styles split the same way.
        foreach (var raw in vcardText.Replace(Crlf, "\n").Replace('\r', '\n').Split('\n'))
        {
            // Empty lines, including the one produced after the final CRLF, are dropped and never
            // act as a fold boundary.
            if (raw.Length == 0)
            {
                continue;
            }
            // Only the first whitespace character of a continuation is removed. For example,
            // "PHOTO;ENCODING=b;TYPE=JPEG:AB" followed by " CD" rejoins as "...:ABCD". A
            // leading-space line with nothing before it is kept as its own line.
            if ((raw[0] == ' ' || raw[0] == '\t') && unfolded.Count > 0)
            {
                unfolded[^1] += raw[1..];
                continue;
            }
            unfolded.Add(raw);
        }
        return unfolded;
    }

    /// <summary>
    /// 物理行を「プロパティ名」「プロパティ値（生値）」に分解する。区切りは最初の ':'、
    /// プロパティ名側の ';' 以降（TYPE= 等のパラメータ）は捨てる。':' を持たない行は
    /// 空の組を返し、呼び出し側で何にも一致せず無視される。
    /// </summary>
    private static (string Property, string Raw) SplitProperty(string line)
    {
        // Only the first colon splits the line, so values containing colons survive.
        // "X-ADDRESSBOOKSERVER-MEMBER:urn:uuid:m1" gives the name "X-ADDRESSBOOKSERVER-MEMBER" and
        // the raw value "urn:uuid:m1".
        var colon = line.IndexOf(':');
        if (colon < 0)
        {
            return (string.Empty, string.Empty);
        }

        var head = line[..colon];
        // Parameters after ';' are cut from the name, so "EMAIL;TYPE=INTERNET" becomes "EMAIL".
        // The raw value is returned untrimmed, and both callers trim it themselves.
        var param = head.IndexOf(';');
        if (param >= 0)
        {
            head = head[..param];
        }

        return (head.Trim(), line[(colon + 1)..]);
    }

    /// <summary>
    /// EscapeText の逆変換。`\n` / `\N` を改行に、それ以外の `\x` は x に戻す。
    /// 末尾の単独のバックスラッシュは残したまま素通りさせる。
    /// </summary>
    private static string UnescapeText(string value)
    {
        // Text without any backslash is returned as it is, without building a new string.
        if (string.IsNullOrEmpty(value) || !value.Contains('\\'))
        {
            return value;
        }

        var sb = new StringBuilder(value.Length);
        for (var i = 0; i < value.Length; i++)
        {
            var c = value[i];
            // A backslash at the very end has no following character, so it is appended literally.
            if (c != '\\' || i + 1 >= value.Length)
            {
                sb.Append(c);
                continue;
            }

            // The pre-increment consumes the escaped character so the loop does not see it again.
            // For example, "A\,B\nC" becomes "A,B", then a newline, then "C".
            var next = value[++i];
            sb.Append(next switch
            {
                'N' or 'n' => '\n',
                _ => next,
            });
        }
        return sb.ToString();
    }

    /// <summary>
    /// 75 文字を超える行を CRLF + スペースで折り返す（RFC 6350 §3.2 の line folding）。
    /// PHOTO 行の Base64 値を折り返すために使う。
    /// </summary>
    private static void AppendFoldedLine(StringBuilder sb, string line)
    {
        const int maxLength = 75;

        // A line of exactly 75 characters is written whole, without folding.
        if (line.Length <= maxLength)
        {
            sb.Append(line).Append(Crlf);
            return;
        }

        // 1 行目は最大 75 文字、2 行目以降の継続行はスペース 1 文字と合わせて最大 75 文字になるよう分割する。
        sb.Append(line, 0, maxLength).Append(Crlf);

        // Example: a 200-character line writes 75 characters, then a space plus 74, then a space
        // plus the remaining 51. No physical line exceeds 75, and since Base64 is ASCII,
        // characters equal octets.
        var remaining = line.Length - maxLength;
        var offset = maxLength;
        const int continuationMaxLength = maxLength - 1; // 継続行の先頭のスペース 1 文字ぶんを除く本文長

        while (remaining > 0)
        {
            var length = Math.Min(continuationMaxLength, remaining);
            sb.Append(' ').Append(line, offset, length).Append(Crlf);
            offset += length;
            remaining -= length;
        }
    }

    /// <summary>
    /// vCard 3.0 のテキスト値エスケープ。バックスラッシュ → カンマ → セミコロン の順で置換し、
    /// 改行（CRLF / CR / LF）は `\n` に置き換える。
    /// </summary>
    public static string EscapeText(string? value)
    {
        // Null and empty both map to an empty string. This is how missing name parts end up as
        // empty N components.
        if (string.IsNullOrEmpty(value))
        {
            return string.Empty;
        }

        // The backslash is doubled first so that backslashes added by later replacements are not
        // doubled again. CRLF is replaced before lone CR and LF so one line break becomes one
        // "\n", not two. For example, "a;b" becomes "a\;b".
        return value
            .Replace("\\", "\\\\")
            .Replace(",", "\\,")
            .Replace(";", "\\;")
            .Replace(Crlf, "\\n")
            .Replace("\r", "\\n")
            .Replace("\n", "\\n");
    }

    /// <summary>
    /// href の「最後の "/" 以降」から末尾 .vcf を除き、URL デコードした文字列を返す。
    /// 大文字小文字の正規化は行わない。
    /// </summary>
    public static string ExtractUidFromHref(string href)
    {
        // A null, empty or whitespace-only href gives an empty string.
        if (string.IsNullOrWhiteSpace(href))
        {
            return string.Empty;
        }

        var trimmed = href;

        // クエリ文字列（?...）やフラグメント（#...）が付いた href はファイル名部分より前で打ち切る。
        var queryOrFragIndex = trimmed.IndexOfAny(new[] { '?', '#' });
        if (queryOrFragIndex >= 0)
        {
            trimmed = trimmed[..queryOrFragIndex];
        }

        // 末尾スラッシュ（コレクション URL を指す href の場合）は取り除き、最後の区切り以降をファイル名 stem として取り出す。
        trimmed = trimmed.TrimEnd('/');
        // An href with no slash is taken whole as the stem.
        var lastSlash = trimmed.LastIndexOf('/');
        var stem = lastSlash < 0 ? trimmed : trimmed[(lastSlash + 1)..];

        // The suffix check ignores case, so ".VCF" is removed too, while the stem keeps its own
        // case.
        if (stem.EndsWith(".vcf", StringComparison.OrdinalIgnoreCase))
        {
            stem = stem[..^4];
        }

        // Percent-escapes are decoded last, after the slash search, so an encoded slash inside the
        // name cannot split it. For example, "/book/abc%2D1.vcf?x=1" becomes "abc-1".
        return Uri.UnescapeDataString(stem);
    }
}
