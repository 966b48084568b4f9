/*
 * Turns a PDF page count and an import mode into zero-based page groups, one per business card,
 * without touching page images.
 */
using AI_CRM.Core.Domain.Enums;

namespace AI_CRM.Core.Services;

/// <summary>
/// 名刺取込の PDF を、取込モードに従って「ページを名刺 1 件ずつの束へ分ける」計画に
/// 変換する純粋ロジック。ページ画像は受け取らず、枚数と取込モードのみから計画を立てる。
/// </summary>
public static class PdfCardGrouping
{
    /// <summary>名刺 1 件ぶんの束。<see cref="BackPage"/> が null なら裏面なし。</summary>
    public readonly record struct PageGroup(int FrontPage, int? BackPage);

    /// <summary>
    /// <paramref name="pageCount"/> 枚のページを、<paramref name="mode"/> に従って
    /// 名刺 1 件ずつの束に分けた計画を返す（入力順を保つ）。
    /// <paramref name="pageCount"/> が 0 以下なら空の計画を返す。
    /// </summary>
    public static IReadOnlyList<PageGroup> Plan(int pageCount, PdfCardImportMode mode)
    {
        var groups = new List<PageGroup>();
        // Zero or negative counts return an empty list, not an error.
        if (pageCount <= 0) return groups;

        // Example: five pages as front/back pairs give (0,1), (2,3), (4,null); three single-sided
        // pages give (0), (1), (2).
        if (mode == PdfCardImportMode.FrontBackPair)
        {
            // 両面: 表・裏を交互に並べ、表 1 枚が裏 1 枚（無ければ null）に対応する。
            for (var i = 0; i < pageCount; i += 2)
                groups.Add(new PageGroup(i, i + 1 < pageCount ? i + 1 : null));
        }
        else
        {
            // 片面: 名刺ページを 1 枚ずつ順に読む。
            for (var i = 0; i < pageCount; i++)
                groups.Add(new PageGroup(i, null));
        }

        return groups;
    }
}
