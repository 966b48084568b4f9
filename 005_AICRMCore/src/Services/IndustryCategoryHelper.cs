/*
 * Maps IndustryCategory values to display labels and back, using each member's Description
 * attribute, or its name when none is set. The static constructor builds both lookup tables and
 * the ordered list once, so later calls are plain dictionary reads.
 */
using AI_CRM.Core.Domain.Enums;
using System.ComponentModel;
using System.Reflection;

namespace AI_CRM.Core.Services;

/// <summary>
/// 業種カテゴリの Description 属性による和名解決ヘルパー。
/// </summary>
public static class IndustryCategoryHelper
{
    private static readonly Dictionary<string, IndustryCategory> _labelToCategory;
    private static readonly Dictionary<IndustryCategory, string> _categoryToLabel;
    private static readonly IReadOnlyList<(IndustryCategory Category, string Label)> _all;

    static IndustryCategoryHelper()
    {
        _labelToCategory = new();
        _categoryToLabel = new();
        var list = new List<(IndustryCategory, string)>();

        foreach (var cat in Enum.GetValues<IndustryCategory>())
        {
            var description = GetDescriptionAttribute(cat);
            // If two members share a label, the later one in Enum.GetValues order wins the reverse
            // lookup, while both keep their own forward entry.
            _labelToCategory[description] = cat;
            _categoryToLabel[cat] = description;
            list.Add((cat, description));
        }

        _all = list.AsReadOnly();
    }

    /// <summary>和名から IndustryCategory を解決する。見つからない場合は Unknown。</summary>
    public static IndustryCategory ParseFromLabel(string? label)
    {
        if (string.IsNullOrWhiteSpace(label)) return IndustryCategory.Unknown;
        // The trimmed label must match exactly and case-sensitively; anything else, including
        // blank input, gives Unknown.
        if (_labelToCategory.TryGetValue(label.Trim(), out var category))
        {
            return category;
        }

        return IndustryCategory.Unknown;
    }

    /// <summary>IndustryCategory から和名を返す。</summary>
    public static string GetLabel(IndustryCategory category)
        => _categoryToLabel.TryGetValue(category, out var label) ? label : "不明";

    /// <summary>全業種カテゴリの (Category, Label) リストを返す。</summary>
    public static IReadOnlyList<(IndustryCategory Category, string Label)> GetAll() => _all;

    private static string GetDescriptionAttribute(IndustryCategory value)
    {
        var field = typeof(IndustryCategory).GetField(value.ToString());
        var attr = field?.GetCustomAttribute<DescriptionAttribute>();
        return attr?.Description ?? value.ToString();
    }
}
