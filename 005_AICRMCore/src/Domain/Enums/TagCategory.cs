/*
 * Kinds of tag. Stored as an integer, so the numbers must not change.
 */
namespace AI_CRM.Core.Domain.Enums;

/// <summary>タグの種類。</summary>
public enum TagCategory
{
    /// <summary>一般。</summary>
    General = 0,
    /// <summary>つながりたい人（ニーズ）。</summary>
    Needs = 1,
    /// <summary>趣味。</summary>
    Hobby = 2,
    /// <summary>業種。</summary>
    Industry = 3,
}
