/*
 * Converts segment values between stored form, where an empty string means no segment, and display
 * form, which shows the None placeholder instead.
 */
namespace AI_CRM.Presentation.ViewModels.Customers;

/// <summary>
/// 区分の表示・保存ユーティリティ。保存値 "" = 区分なし。
/// </summary>
public static class SegmentDisplay
{
    public const string None = "（なし）";

    /// <summary>
    /// A round trip holds: stored "" displays as None, and None stores back as "".
    /// </summary>
    public static string ToDisplay(string? stored) => string.IsNullOrEmpty(stored) ? None : stored;

    /// <summary>前後空白をトリム。null・空白のみは空文字。</summary>
    public static string Normalize(string? value) =>
        string.IsNullOrWhiteSpace(value) ? string.Empty : value.Trim();

    /// <summary>表示値から保存値へ（null/空/"（なし）" → "" 、それ以外は Normalize 済み）。</summary>
    public static string ToStored(string? display) =>
        string.IsNullOrEmpty(display) || display == None ? string.Empty : Normalize(display) ;
}
