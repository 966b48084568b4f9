/*
 * Gives the key tag lookups compare: the name with Unicode NFKC applied (full-width letters,
 * digits and spaces become half-width), surrounding white space removed and letters lower-cased,
 * so "ＤＸ", " DX" and "dx" name one tag.
 */
using System.Text;

namespace AI_CRM.Core.Services;

/// <summary>タグ名の正規化（重複判定・検索のキー）。</summary>
public static class TagNameNormalizer
{
    /// <summary>全角・半角と大文字・小文字の違い、前後の空白を無視する比較キーを返す。</summary>
    public static string Normalize(string name) =>
        name.Normalize(NormalizationForm.FormKC).Trim().ToLowerInvariant();
}
