/*
 * Tags and the customer–tag link. A tag carries a category; industry tags may also carry the
 * industry category they were sorted into. NormalizedName is the key used to match tag names.
 */
using AI_CRM.Core.Domain.Enums;

namespace AI_CRM.Core.Domain.Entities;

/// <summary>タグ。</summary>
public class Tag
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
    /// <summary>照合用の正規化名（TagNameNormalizer）。</summary>
    public string? NormalizedName { get; set; }
    public TagCategory Category { get; set; }
    /// <summary>業種タグの業種カテゴリ（未分類なら null）。</summary>
    public IndustryCategory? IndustryCategory { get; set; }
    public ICollection<CustomerTag> CustomerTags { get; set; } = new List<CustomerTag>();
}

/// <summary>お客様とタグの関連（キーは CustomerId, TagId）。</summary>
public class CustomerTag
{
    public int CustomerId { get; set; }
    public Customer Customer { get; set; }
    public int TagId { get; set; }
    public Tag Tag { get; set; }
}
