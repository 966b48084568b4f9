/*
 * Reads SNS accounts out of business-card QR codes and writes them into each card's
 * SnsExtractResult. ApplyToCards sends every QR to the card whose box contains the QR's centre,
 * then calls Apply once per card. Apply parses each payload with SnsQrPayloadParser and passes the
 * first value of each kind to SetPrimary and later values of that kind to AddAdditional. The set
 * of filled kinds exists only for one Apply call, so "first one wins" is decided per card and per
 * call.
 */
using AI_CRM.Core.Domain.Enums;
using AI_CRM.Core.Domain.Results;

namespace AI_CRM.Core.Services;

/// <summary>
/// 名刺 QR の SNS アカウントを <see cref="SnsExtractResult"/> に統合する。
/// 種類ごとに最初の QR 値を専用枠（<c>line</c> / <c>facebook</c> / <c>instagram</c> / <c>youtube</c> / <c>twitter</c> / <c>linkedin</c>）へ入れ、
/// 同じ種類の 2 件目以降は追加候補として残す。
/// </summary>
public static class QrSnsMerger
{
    /// <summary>
    /// 1 件分の抽出結果に QR を統合する。
    /// 専用枠の値と同じもの、既に追加候補にあるものは追加しない。
    /// </summary>
    public static void Apply(BusinessCardExtractResult result, IEnumerable<QrCodeResult>? qrCodes)
    {
        // With null input the result is left untouched, and no empty Sns object is created either.
        if (qrCodes is null) return;

        result.Sns ??= new SnsExtractResult();
        var sns = result.Sns;
        // Holds the kinds given a primary value during this call only. A primary value set before
        // the call does not count, so the first QR of a kind overwrites it.
        var filled = new HashSet<SnsKind>();

        foreach (var qr in qrCodes)
        {
            var parsed = SnsQrPayloadParser.Parse(qr?.Text);
            // Null text and payloads the parser does not recognise are skipped without affecting
            // the first-wins order.
            if (parsed is null) continue;

            var (kind, value) = parsed.Value;
            if (filled.Add(kind))
            {
                SetPrimary(sns, kind, value);
            }
            else
            {
                AddAdditional(sns, kind, value);
            }
        }
    }

    /// <summary>
    /// 複数の名刺ぶんの QR を、各 QR の <c>Location</c> の中心点を含む名刺へ振り分けて統合する。
    /// どの名刺の BBox にも入らない QR は使わない。
    /// 名刺が 1 件だけのときは全 QR をまとめて <see cref="Apply"/> する。
    /// </summary>
    public static void ApplyToCards(
        IList<BusinessCardExtractResult> cards,
        IReadOnlyList<QrCodeResult>? qrCodes)
    {
        if (cards is null || cards.Count == 0 || qrCodes is null || qrCodes.Count == 0) return;

        // With one card no box test is done, so every QR is used, including ones with no Location
        // or lying outside the card's box.
        if (cards.Count == 1)
        {
            Apply(cards[0], qrCodes);
            return;
        }

        // Grouping keeps the input order inside each group, so Apply sees QRs in the same order as
        // a direct call would. QRs that FindOwner matched to no card land in the null-key group.
        foreach (var group in qrCodes.GroupBy(qr => FindOwner(cards, qr)))
        {
            if (group.Key is null) continue;
            Apply(group.Key, group);
        }
    }

    /// <summary>QR 矩形の中心点を含む名刺を返す。どこにも属さない QR は null。</summary>
    private static BusinessCardExtractResult? FindOwner(
        IList<BusinessCardExtractResult> cards,
        QrCodeResult? qr)
    {
        var location = qr?.Location;
        if (location is null) return null;

        // The centre is computed in double, so odd sizes are not rounded: X=100 and Width=41 give
        // cx=120.5.
        var cx = location.X + location.Width / 2.0;
        var cy = location.Y + location.Height / 2.0;

        foreach (var card in cards)
        {
            var box = card.Box;
            if (box is null) continue;
            // Edges count as inside. When boxes overlap, the first card in list order takes the
            // QR.
            if (cx >= box.X && cx <= box.X + box.Width && cy >= box.Y && cy <= box.Y + box.Height)
            {
                return card;
            }
        }
        return null;
    }

    private static string? GetPrimary(SnsExtractResult sns, SnsKind kind) => kind switch
    {
        SnsKind.Line => sns.Line,
        SnsKind.Facebook => sns.Facebook,
        SnsKind.Instagram => sns.Instagram,
        SnsKind.YouTube => sns.YouTube,
        SnsKind.Twitter => sns.Twitter,
        SnsKind.LinkedIn => sns.LinkedIn,
        _ => null,
    };

    /// <summary>
    /// Only the six listed kinds are stored. Any other kind falls through the switch and nothing is
    /// assigned.
    /// </summary>
    private static void SetPrimary(SnsExtractResult sns, SnsKind kind, string value)
    {
        switch (kind)
        {
            case SnsKind.Line: sns.Line = value; break;
            case SnsKind.Facebook: sns.Facebook = value; break;
            case SnsKind.Instagram: sns.Instagram = value; break;
            case SnsKind.YouTube: sns.YouTube = value; break;
            case SnsKind.Twitter: sns.Twitter = value; break;
            case SnsKind.LinkedIn: sns.LinkedIn = value; break;
        }
    }

    private static void AddAdditional(SnsExtractResult sns, SnsKind kind, string value)
    {
        // 専用枠の値と一致するなら追加表示する意味がない
        if (string.Equals(GetPrimary(sns, kind), value, StringComparison.OrdinalIgnoreCase)) return;
        // The comparison ignores case, so "@Taro" and "@taro" of the same kind count as one
        // account.
        if (sns.Additional.Any(a => a.Kind == kind
            && string.Equals(a.HandleOrUrl, value, StringComparison.OrdinalIgnoreCase))) return;

        sns.Additional.Add(new SnsAccountCandidate(kind, value));
    }
}
