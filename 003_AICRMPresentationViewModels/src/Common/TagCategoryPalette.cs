/*
 * The tag categories in display order with their Japanese headers and chip colours. Tag groups on
 * the detail and e-mail screens are built in this order; a category missing here is never shown.
 */
using AI_CRM.Core.Domain.Enums;

namespace AI_CRM.Presentation.Common;

/// <summary>タグ分類の表示順・見出し・チップ色。</summary>
public static class TagCategoryPalette
{
    /// <summary>業種 → つながりたい人 → 趣味 → 一般 の順。</summary>
    public static IReadOnlyList<(TagCategory Category, string Label, string ColorHex)> Ordered { get; } =
    [
        (TagCategory.Industry, "業種", "#E3F2FD"),
        (TagCategory.Needs, "つながりたい人", "#FCE4EC"),
        (TagCategory.Hobby, "趣味", "#E8F5E9"),
        (TagCategory.General, "一般", "#F1F3F4"),
    ];

    /// <summary>分類の見出し。表にない分類は「一般」。</summary>
    public static string HeaderOf(TagCategory category)
        => Ordered.FirstOrDefault(p => p.Category == category).Label ?? "一般";
}
