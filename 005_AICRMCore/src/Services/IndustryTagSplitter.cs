/*
 * Splits a combined industry name on full-width slash, slash and ideographic comma. Each part is
 * trimmed, empty parts are dropped, and only the first of any duplicates is kept, in order; for
 * example, "Retail/ Food/Retail" gives Retail and Food.
 */
namespace AI_CRM.Core.Services;

/// <summary>
/// 複合（複数業種）タグを分割するための純粋ロジック。
/// 区切り文字「／」「/」「、」で分割し、前後の空白を trim、空文字は除去、
/// 重複は初出を残す（順序を保つ）。
/// </summary>
public static class IndustryTagSplitter
{
    private static readonly char[] Separators = ['／', '/', '、'];

    /// <summary>
    /// 業種名を分割成分に変換する。
    /// </summary>
    public static IReadOnlyList<string> Split(string? industry)
    {
        if (string.IsNullOrWhiteSpace(industry))
        {
            return Array.Empty<string>();
        }

        var results = new List<string>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var raw in industry.Split(Separators))
        {
            var value = raw.Trim();
            if (value.Length == 0) continue;
            if (seen.Add(value)) results.Add(value);
        }
        return results;
    }

    /// <summary>元の名前が複合（複数業種）タグかを判定する。</summary>
    public static bool NeedsSplit(string? industry)
    {
        var split = Split(industry);
        if (split.Count == 0) return false;
        // A single part still needs splitting when it differs from the trimmed input: "IT/" yields
        // only "IT" and needs splitting, while "  IT  " does not.
        return split.Count > 1 || (split.Count == 1 && split[0] != industry!.Trim());
    }
}
