/*
 * Fixed lists of Japan's 47 prefectures, north to south, and the nine areas the customer filters
 * group them into (Okinawa stands apart from Kyushu). Customer.Region holds free text from before
 * the Prefecture column existed, so each area also gives the words such old values are matched
 * by: the area name and its prefectures' names without the 都/府/県 suffix, as the prefecture
 * filter does. Unknown names give empty lists or null.
 */
namespace AI_CRM.Core.Domain;

/// <summary>地方区分（9 大分類）と都道府県。</summary>
public static class JapanGeography
{
    private static readonly (string Area, string[] Prefectures)[] Areas =
    [
        ("北海道", ["北海道"]),
        ("東北", ["青森県", "岩手県", "宮城県", "秋田県", "山形県", "福島県"]),
        ("関東", ["茨城県", "栃木県", "群馬県", "埼玉県", "千葉県", "東京都", "神奈川県"]),
        ("中部", ["新潟県", "富山県", "石川県", "福井県", "山梨県", "長野県", "岐阜県", "静岡県", "愛知県"]),
        ("近畿", ["三重県", "滋賀県", "京都府", "大阪府", "兵庫県", "奈良県", "和歌山県"]),
        ("中国", ["鳥取県", "島根県", "岡山県", "広島県", "山口県"]),
        ("四国", ["徳島県", "香川県", "愛媛県", "高知県"]),
        ("九州", ["福岡県", "佐賀県", "長崎県", "熊本県", "大分県", "宮崎県", "鹿児島県"]),
        ("沖縄", ["沖縄県"]),
    ];

    /// <summary>地方名（北から順）。</summary>
    public static IReadOnlyList<string> Regions { get; } = Areas.Select(a => a.Area).ToArray();

    /// <summary>都道府県名（正式表記、北から順）。</summary>
    public static IReadOnlyList<string> Prefectures { get; } = Areas.SelectMany(a => a.Prefectures).ToArray();

    /// <summary>地方に属する都道府県。</summary>
    public static IReadOnlyList<string> PrefecturesOf(string area) =>
        Areas.FirstOrDefault(a => a.Area == area).Prefectures ?? [];

    /// <summary>都道府県が未登録の旧データを Region の部分一致で拾うための語（地方名と都府県を外した県名）。</summary>
    public static IReadOnlyList<string> LegacyTokensOf(string area)
    {
        var prefectures = PrefecturesOf(area);
        if (prefectures.Count == 0) return [];
        // "北海道" keeps its last character; "東京都" gives "東京".
        return prefectures
            .Select(p => p != "北海道" && p[^1] is '都' or '府' or '県' ? p[..^1] : p)
            .Prepend(area).Distinct().ToArray();
    }

    /// <summary>都道府県の地方。該当なしは null。</summary>
    public static string? RegionOf(string? prefecture) =>
        Areas.FirstOrDefault(a => a.Prefectures.Contains(prefecture)).Area;
}
