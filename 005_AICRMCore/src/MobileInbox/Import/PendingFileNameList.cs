/*
 * Stores the names of pending image files as a JSON string array and reads them back. Parse never
 * throws on bad JSON: missing, malformed or non-array text gives an empty list, and only bare file
 * names survive.
 */
using System.Text.Json;

namespace AI_CRM.Core.MobileInbox.Import;

/// <summary>
/// 未取り込み画像ファイル名一覧の JSON フィールド直列化（ファイル名を JSON 配列で持つ）。
/// </summary>
public static class PendingFileNameList
{
    /// <summary>保存用の JSON 配列を返す。</summary>
    public static string ToJson(IEnumerable<string> fileNames)
        => JsonSerializer.Serialize(fileNames.ToArray());

    /// <summary>
    /// JSON を取り出す。null・空・配列以外の JSON・破損は空の一覧。
    /// </summary>
    public static IReadOnlyList<string> Parse(string? json)
    {
        if (string.IsNullOrEmpty(json))
        {
            return Array.Empty<string>();
        }

        try
        {
            // A JSON null array gives null here, and null elements are removed by the filter; for
            // ["a.jpg", "x/b.jpg", "..", ""] only "a.jpg" is kept.
            var names = JsonSerializer.Deserialize<string[]>(json);
            if (names is null)
            {
                return Array.Empty<string>();
            }

            // 空の名前とパス要素を含む名前は捨てる。
            return names
                .Where(n => !string.IsNullOrEmpty(n)
                    && n.IndexOfAny(new[] { '/', '\\' }) < 0
                    && n != "."
                    && n != "..")
                .ToArray();
        }
        catch (JsonException)
        {
            // Non-string elements such as [1] also throw JsonException and end up here as an empty
            // list.
            return Array.Empty<string>();
        }
    }
}
