/*
 * Turns the notes, tags and meeting date sent with a photo into a sanitized, length-limited form
 * that is stored apart from the card analysis. From is the only path that sanitizes: it runs the
 * note and each tag through QuotedDataSanitizer with the MobileImportPolicy limits and keeps only
 * dates in strict ISO form. The public constructor, also used when the stored JSON is read back,
 * takes values as given.
 */
using System.Globalization;
using System.Text.Json.Serialization;
using AI_CRM.Core.Domain.Results;
using AI_CRM.Core.MobileInbox.Documents;
using AI_CRM.Core.MobileInbox.Validation;

namespace AI_CRM.Core.MobileInbox.Import;

/// <summary>
/// 取り込み時に「解析結果の数値」へ付加する人間補助情報
/// （メモ・タグ・打合せ日）の検証済み・サニタイズ済み形。原情報と取り違えて
/// 信頼されないよう専用の型で持つ。
/// </summary>
/// <remarks>
/// <see cref="From"/> で作るとき、<see cref="Note"/> /
/// <see cref="Tags"/> は QuotedDataSanitizer 済み、<see cref="MeetingDate"/> は
/// 正規の暦日に限る。
/// </remarks>
public sealed record MobileImportHints
{
    [JsonConstructor]
    public MobileImportHints(
        string? note,
        IReadOnlyList<string>? tags,
        DateTime? meetingDate)
    {
        Note = note;
        // A missing tags value, including one absent from stored JSON, becomes an empty array, so
        // Tags is never null.
        Tags = tags ?? Array.Empty<string>();
        MeetingDate = meetingDate;
    }

    /// <summary>営業メモ。サニタイズ済み・入力なしは null。</summary>
    public string? Note { get; }

    /// <summary>
    /// タグ。サニタイズ済み、空タグは落とし、上限件数まで。入力なしは空。
    /// </summary>
    public IReadOnlyList<string> Tags { get; }

    /// <summary>打合せ日（正規の暦日のみ）。</summary>
    public DateTime? MeetingDate { get; }

    /// <summary>
    /// 検証済みの人間補助情報からサニタイズ済みの形を作る。厳格解析済みの値から
    /// だけ呼ぶ。
    /// </summary>
    public static MobileImportHints From(SidecarHints? hints)
    {
        if (hints is null)
        {
            // With no hints at all every field ends up empty: null note, no tags, no date.
            return new MobileImportHints(note: null, tags: null, meetingDate: null);
        }

        // The sanitized note is only nulled when it comes back empty (see below); otherwise it is
        // kept as returned.
        var note = QuotedDataSanitizer.ToQuotedData(
            hints.Note, MobileImportPolicy.MaxNoteLength);

        var tags = new List<string>();
        foreach (var candidate in hints.Tags)
        {
            // The cap counts only kept tags, so empty candidates do not use a slot; with 12
            // non-empty candidates the first 10 are kept and the rest are ignored.
            if (tags.Count >= MobileImportPolicy.MaxTagCount)
            {
                break;
            }

            // Trimming runs after sanitizing, so a tag of only spaces becomes empty and is dropped
            // instead of stored.
            var sanitized = QuotedDataSanitizer
                .ToQuotedData(candidate, MobileImportPolicy.MaxTagLength)
                .Trim();
            if (sanitized.Length > 0)
            {
                tags.Add(sanitized);
            }
        }

        // The meeting date goes through ParseMeetingDate, so "2026-7-26" or "2026-02-30" becomes
        // null instead of failing the import.
        return new MobileImportHints(
            note.Length == 0 ? null : note,
            tags,
            ParseMeetingDate(hints.MeetingDate));
    }

    /// <summary>
    /// 打合せ日として解釈できた形式だけを採用し、正規の日付に直す
    /// （`2026-07-26` → `2026-07-26T00:00:00`）。未知の値は黙って捨てる。
    /// </summary>
    private static DateTime? ParseMeetingDate(string? raw)
        => DateTime.TryParseExact(
            raw,
            "yyyy'-'MM'-'dd",
            CultureInfo.InvariantCulture,
            DateTimeStyles.None,
            out var parsed)
            ? parsed
            : null;
}
