/*
 * Turns a map of file names to sizes into a JSON object string, reads it back, and compares two
 * such maps. Compose sorts names so equal maps always give the same string. TryParse rejects
 * anything that is not an object of whole-number values, and AreIdentical checks exact equality
 * regardless of order.
 */
using System.Text;
using System.Text.Json;

namespace AI_CRM.Core.MobileInbox.Verification;

/// <summary>
/// 安定性の観察スナップショット（ファイル名 → サイズ）のエンコーダ／デコーダ。
/// 順序非依存の完全一致比較を使う — 静止ディレクトリの列挙順は
/// 不変条件ではないため、シーケンスの等価比較はしない。
/// </summary>
public static class CaptureSizeObservation
{
    /// <summary>観察スナップショットをワイヤ値にする（ファイル名昇順＝順序非依存の規範形）。</summary>
    public static string Compose(IReadOnlyDictionary<string, long> sizes)
    {
        ArgumentNullException.ThrowIfNull(sizes);

        // The writer sits in its own using block so that disposing it flushes its buffered output
        // into the stream before ToArray reads it.
        using var stream = new MemoryStream();
        using (var writer = new Utf8JsonWriter(stream))
        {
            writer.WriteStartObject();
            // An ordinal sort makes the output depend only on content: {b:2, a:1} is written as
            // {"a":1,"b":2}.
            foreach (var (name, length) in sizes.OrderBy(e => e.Key, StringComparer.Ordinal))
            {
                writer.WriteNumber(name, length);
            }
            writer.WriteEndObject();
        }
        return Encoding.UTF8.GetString(stream.ToArray());
    }

    /// <summary>
    /// ワイヤ値を観察スナップショットにデコードする。空・null ⇒ null。
    /// 不正な JSON・非オブジェクト・非整数値が混在する場合も null を返し、例外は送出しない。
    /// </summary>
    public static IReadOnlyDictionary<string, long>? TryParse(string? json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return null;
        }

        try
        {
            using var document = JsonDocument.Parse(json);
            // A valid JSON array or number is still not a snapshot, so it yields null.
            if (document.RootElement.ValueKind != JsonValueKind.Object)
            {
                return null;
            }

            var entries = new Dictionary<string, long>(StringComparer.Ordinal);
            foreach (var property in document.RootElement.EnumerateObject())
            {
                // One bad entry, such as 1.5 or a string, discards the whole snapshot. By
                // contrast, "{}" gives an empty map, not null.
                if (property.Value.ValueKind != JsonValueKind.Number
                    || !property.Value.TryGetInt64(out var length))
                {
                    return null;
                }
                // Indexer assignment lets a repeated name keep its last value instead of throwing.
                entries[property.Name] = length;
            }
            return entries;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>2 つの観察スナップショットが同一か（順序非依存の完全一致）。</summary>
    public static bool AreIdentical(
        IReadOnlyDictionary<string, long>? left,
        IReadOnlyDictionary<string, long>? right)
    {
        // Null on either side, even on both, counts as not identical. Equal counts, plus every
        // left entry found in right with the same size, means the maps match exactly.
        if (left is null || right is null || left.Count != right.Count)
        {
            return false;
        }
        foreach (var (name, length) in left)
        {
            if (!right.TryGetValue(name, out var other) || other != length)
            {
                return false;
            }
        }
        return true;
    }
}
