/*
 * Moves Info entries into the customer memo under one heading. Lines are normalised and checked
 * against the memo's existing lines before they are added. The result is either the unchanged
 * memo, a new heading block, or lines added to the end.
 */
namespace AI_CRM.Core.Services;

/// <summary>
/// 顧客備考への「その他」枠情報の追記。
/// <see cref="SnsOtherEntryFilter.Classify"/> が補足情報（Info）と判定した値を備考へ移すときに使う。
/// </summary>
public static class SnsOtherMemoAppender
{
    /// <summary>
    /// 備考に追記するブロックの見出し行。
    /// </summary>
    public const string Heading = "名刺のその他の記載:";

    /// <summary>
    /// 備考に補足情報を追記する。各行は <see cref="SnsOtherEntryFilter.Normalize"/> で
    /// 折返しを解消してから追加する。
    /// </summary>
    /// <remarks>
    /// 備考の既存行（前後空白を除いたもの）と同じ値、空の値は追加しない。
    /// 追加する行がなければ備考をそのまま返す。
    /// 備考に見出し行が既にあれば末尾に行を足し、なければ見出し付きの新ブロックを末尾に作る。
    /// </remarks>
    public static string Append(string? memo, IEnumerable<string> lines)
    {
        var current = memo ?? string.Empty;
        // Lines are trimmed before comparison, so "\r\n" endings and indentation do not stop a
        // duplicate from being found.
        var existing = current
            .Split('\n')
            .Select(l => l.Trim())
            .Where(l => l.Length > 0)
            .ToHashSet(StringComparer.Ordinal);

        var added = new List<string>();
        foreach (var raw in lines)
        {
            var entry = SnsOtherEntryFilter.Normalize(raw ?? string.Empty);
            // Adding to the same set also drops duplicates within this batch.
            if (entry.Length > 0 && existing.Add(entry))
            {
                added.Add(entry);
            }
        }
        if (added.Count == 0)
        {
            // A null memo comes back as an empty string.
            return current;
        }

        var block = string.Join("\n", added);
        // Trailing blank lines are dropped, so exactly one blank line comes before a new block.
        // "要連絡" plus "a" gives "要連絡\n\n名刺のその他の記載:\na".
        var trimmed = current.TrimEnd();
        if (trimmed.Length == 0)
        {
            return Heading + "\n" + block;
        }
        // 見出し行がなければ末尾に見出し付きの新ブロックを作る
        if (!existing.Contains(Heading))
        {
            return $"{trimmed}\n\n{Heading}\n{block}";
        }
        // 見出し行があれば末尾に行を足す
        return trimmed + "\n" + block;
    }
}
