/*
 * Checks the format of reseller IDs ("rsl_" plus 12 lowercase hex digits) and looks for such an ID
 * tagged onto a saved file name. Only the format is checked.
 */
namespace AI_CRM.Core.Services;

/// <summary>
/// 紹介リンクに埋め込む紹介元（リセラー）ID の形式。
/// ID は <c>rsl_</c> + 12 桁の小文字 hex（計 16 文字）。
/// </summary>
public static class ReferralSettings
{
    /// <summary>リセラー ID のプレフィックス。</summary>
    public const string ResellerIdPrefix = "rsl_";

    public const int ResellerIdHexLength = 12;

    /// <summary>
    /// Derived from the two constants above: 4 + 12 = 16.
    /// </summary>
    public static readonly int ResellerIdLength = ResellerIdPrefix.Length + ResellerIdHexLength; // 16

    /// <summary>
    /// リセラー ID として形式的に妥当か（<c>rsl_</c> + 12 桁の小文字 hex）。
    /// 署名は検証しない。
    /// </summary>
    public static bool IsValidResellerId(string? value)
    {
        if (value is null || value.Length != ResellerIdLength) return false;
        // The prefix match is ordinal, and hex digits must be lowercase, so "RSL_…" or "rsl_ABC…"
        // fail here.
        if (!value.StartsWith(ResellerIdPrefix, StringComparison.Ordinal)) return false;

        for (var i = ResellerIdPrefix.Length; i < value.Length; i++)
        {
            var c = value[i];
            if (!((c >= '0' && c <= '9') || (c >= 'a' && c <= 'f'))) return false;
        }
        return true;
    }

    /// <summary>
    /// 保存ファイル名に紹介タグが入っているか（<c>-rsl_xxxxxxxxxxxx</c>）。
    ///
    /// <para><see cref="IsValidResellerId"/> と同じ判定基準（大文字小文字は問わない）で、
    /// <b>直前が <c>-</c> の場合のみ</b>タグ扱いにする。</para>
    /// </summary>
    public static bool FileNameHasReferralTag(string? fileName)
    {
        if (string.IsNullOrEmpty(fileName)) return false;

        // The search ignores case. The 16 characters starting at 'r' are lowercased before
        // validation, so "-RSL_0123456789AB" is accepted.
        var index = fileName.IndexOf("-rsl_", StringComparison.OrdinalIgnoreCase);
        while (index >= 0)
        {
            var start = index + 1; // 'r' は '-' の直後
            if (start + ResellerIdLength <= fileName.Length
                && IsValidResellerId(fileName.Substring(start, ResellerIdLength).ToLowerInvariant()))
            {
                return true;
            }
            // When a match is not a valid ID, the search resumes one character later. For
            // "a-rsl_zz-rsl_0123456789ab.jpg" the first hit fails and the second succeeds.
            // Characters after the 16 are never checked.
            index = fileName.IndexOf("-rsl_", index + 1, StringComparison.OrdinalIgnoreCase);
        }
        return false;
    }
}
