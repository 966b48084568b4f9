/*
 * Narrows the tag picker: a tag matches when its normalized name contains the normalized search
 * text, the candidates are the tags not yet on the customer, and an exact match compares
 * normalized names, so width and case differences do not create a second tag.
 */
using AI_CRM.Core.Services;
using AI_CRM.Presentation.ViewModels.Customers;

namespace AI_CRM.Presentation.Common;

/// <summary>タグ選択欄の絞り込み。</summary>
public static class TagPickerFilter
{
    /// <summary>検索語が空なら全件、そうでなければタグ名の部分一致（正規化後）。</summary>
    public static bool Matches(string? search, TagVm tag)
        => string.IsNullOrWhiteSpace(search)
            || TagNameNormalizer.Normalize(tag.Name).Contains(TagNameNormalizer.Normalize(search), StringComparison.Ordinal);

    /// <summary>顧客にまだ付いていないタグ。</summary>
    public static IEnumerable<TagVm> Candidates(IEnumerable<TagVm> all, IEnumerable<TagVm> onCustomer)
    {
        var ids = onCustomer.Select(t => t.Id).ToHashSet();
        return all.Where(t => !ids.Contains(t.Id));
    }

    /// <summary>正規化した名前が一致するタグ。なければ null。</summary>
    public static TagVm? FindExact(IEnumerable<TagVm> tags, string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        var key = TagNameNormalizer.Normalize(text);
        return tags.FirstOrDefault(t => TagNameNormalizer.Normalize(t.Name) == key);
    }
}
