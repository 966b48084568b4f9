/*
 * Combines front and back card results into a new result, field by field: text fields keep the
 * front unless it is blank, and lists are joined front-first without case-insensitive duplicates.
 * SNS links merge the same way.
 */
using AI_CRM.Core.Domain.Results;

namespace AI_CRM.Core.Services;

public static class BusinessCardResultMerger
{
    public static BusinessCardExtractResult Merge(BusinessCardExtractResult front, BusinessCardExtractResult back)
    {
        // バック（裏面）から抽出した情報をメイン（front result）にマージして
        // フロントが抜けているつどにバックの値で埋める形をとる
        if (back == null) return front;

        return new BusinessCardExtractResult
        {
            LastName = Prefer(front.LastName, back.LastName),
            FirstName = Prefer(front.FirstName, back.FirstName),
            Company = Prefer(front.Company, back.Company),
            Title = Prefer(front.Title, back.Title),
            Address = Prefer(front.Address, back.Address),
            Prefecture = Prefer(front.Prefecture, back.Prefecture),
            City = Prefer(front.City, back.City),
            Url = Prefer(front.Url, back.Url),
            IndustryCategory = Prefer(front.IndustryCategory, back.IndustryCategory),
            IndustryDetail = Prefer(front.IndustryDetail, back.IndustryDetail),
            Emails = UnionList(front.Emails, back.Emails),
            Phones = UnionList(front.Phones, back.Phones),
            Sns = MergeSns(front.Sns, back.Sns),
            Box = front.Box
        };
    }

    /// <summary>
    /// Whitespace-only front values count as missing, and a null back gives an empty string, so
    /// these merged fields are never null.
    /// </summary>
    private static string Prefer(string a, string b)
        => string.IsNullOrWhiteSpace(a) ? (b ?? "") : a;

    /// <summary>
    /// Unlike Prefer, a missing front value yields the back value as is, which may be null.
    /// </summary>
    private static string? PreferNullable(string? a, string? b)
        => string.IsNullOrWhiteSpace(a) ? b : a;

    private static List<string> UnionList(List<string>? a, List<string>? b)
    {
        var result = new List<string>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var s in (a ?? Enumerable.Empty<string>()).Concat(b ?? Enumerable.Empty<string>()))
        {
            var v = s?.Trim() ?? "";
            if (v.Length == 0) continue;
            if (seen.Add(v)) result.Add(v);
        }
        return result;
    }

    private static SnsExtractResult MergeSns(SnsExtractResult a, SnsExtractResult b)
    {
        // A null side is treated as empty, so an SNS result is always returned.
        a ??= new SnsExtractResult();
        b ??= new SnsExtractResult();
        return new SnsExtractResult
        {
            Line = PreferNullable(a.Line, b.Line),
            Facebook = PreferNullable(a.Facebook, b.Facebook),
            Instagram = PreferNullable(a.Instagram, b.Instagram),
            YouTube = PreferNullable(a.YouTube, b.YouTube),
            Twitter = PreferNullable(a.Twitter, b.Twitter),
            LinkedIn = PreferNullable(a.LinkedIn, b.LinkedIn),
            Others = UnionList(a.Others, b.Others)
        };
    }
}
