/*
 * POST /v1/scan of the stand-in: reads each sent image with tesseract (Ocr) and fills the fields of
 * the scan type's JSON by pattern: e-mail, URL and SNS, phone (not FAX), postal code and address
 * with prefecture and city, company by its legal-form marker (株式会社 …), title by role words,
 * and the name from what remains (the tallest line on a card, the first cell of a list row), with
 * its reading from a kana line beside it or from kakasi. Card photos holding several cards are cut
 * into cards by clusters of text lines, each given its box in 0–1 fractions of the photo.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace AI_CRM.Stubs.WebApi;

public class Card
{
    public string LastName { get; set; } = "";
    public string FirstName { get; set; } = "";
    public string LastNameKana { get; set; } = "";
    public string FirstNameKana { get; set; } = "";
    public string Company { get; set; } = "";
    public string Title { get; set; } = "";
    public List<string> Emails { get; } = [];
    public List<string> Phones { get; } = [];
    public string Address { get; set; } = "";
    public string Prefecture { get; set; } = "";
    public string City { get; set; } = "";
    public string Url { get; set; } = "";
    public string IndustryCategory { get; set; } = "";
    public string IndustryDetail { get; set; } = "";
    public Sns Sns { get; } = new();
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public Box? Box { get; set; }
    /// <summary>名前にも他の項目にも使わなかった行（名前らしい行は Others に）。</summary>
    [JsonIgnore] public List<string> Rest { get; } = [];
    [JsonIgnore] public List<string> OtherNames { get; } = [];
}

public sealed class Sheet : Card
{
    public string BusinessDescription { get; set; } = "";
    public string Strengths { get; set; } = "";
    public List<string> Needs { get; } = [];
    public List<string> Hobbies { get; } = [];
    public string FreeText { get; set; } = "";
}

public sealed class Sns
{
    public string? Line { get; set; }
    public string? Facebook { get; set; }
    public string? Instagram { get; set; }
    public string? YouTube { get; set; }
    public string? Twitter { get; set; }
    public string? LinkedIn { get; set; }
    public List<string> Others { get; } = [];
}

public sealed record Box(double X, double Y, double Width, double Height);

public static partial class CardReader
{
    [GeneratedRegex(@"[\w.+-]+@[\w-]+(?:\.[\w-]+)+")] private static partial Regex EmailRx();
    [GeneratedRegex(@"(?:https?://|www\.)[^\s、，,　]+", RegexOptions.IgnoreCase)] private static partial Regex UrlRx();
    [GeneratedRegex(@"(?:〒|T|₸)?\s*(?<![\d-])\d{3}[-－]\d{4}(?![\d-])")] private static partial Regex ZipRx();
    [GeneratedRegex(@"(?:(?<fax>FAX|Fax|fax|ＦＡＸ)|TEL|Tel|tel|携帯|電話|Mobile)?\s*[.:：]?\s*(?<![\d-])(?<num>(?:\+81[\s-]?|0)\d{1,4}[-\s(（]{0,2}\d{1,4}[-\s)）]{0,2}\d{3,4})(?![\d-])")] private static partial Regex PhoneRx();
    [GeneratedRegex(@"(?<pref>北海道|東京都|京都府|大阪府|\p{IsCJKUnifiedIdeographs}{2,3}県)(?<city>\p{IsCJKUnifiedIdeographs}{1,5}?[市区町村])?")] internal static partial Regex PrefectureRx();
    [GeneratedRegex(@"\b(?<k>LINE|Instagram|Facebook|YouTube|Twitter|LinkedIn|TikTok|X)\s*(?:ID)?\s*[:：]\s*(?<v>@?[\w.\-]+)|(?<v>@[\w.]{2,})", RegexOptions.IgnoreCase)] private static partial Regex SnsLabelRx();
    [GeneratedRegex(@"株式会社|有限会社|合同会社|合資会社|合名会社|\p{IsCJKUnifiedIdeographs}*法人|NPO法人|事務所|[(（][株有][)）]|㈱|㈲|\bInc\b|\bLtd\b|\bLLC\b|\bCo\.,|Corporation", RegexOptions.IgnoreCase)] private static partial Regex CompanyRx();
    [GeneratedRegex(@"取締役|執行役員|社長|会長|専務|常務|部長|次長|課長|係長|主任|店長|所長|院長|室長|理事|代表|マネ[ー]?ジャー|リーダー|ディレクター|プロデューサー|エンジニア|デザイナー|コンサルタント|アドバイザー|プランナー|(?:税理|弁護|司法書|行政書|社会保険労務|公認会計|弁理|診断|建築)士|^CEO$|^CTO$|^COO$|^CFO$|Manager|Director|President|^\p{IsCJKUnifiedIdeographs}{2,}[部課室]$|グループ$|チーム$")] private static partial Regex TitleRx();
    [GeneratedRegex(@"^[\p{IsCJKUnifiedIdeographs}\p{IsHiragana}\p{IsKatakana}々ー・A-Za-z\s]+$")] private static partial Regex NameLikeRx();
    [GeneratedRegex(@"^[\p{IsHiragana}\p{IsKatakana}ー・\s]+$")] private static partial Regex KanaRx();
    [GeneratedRegex(@"\p{IsCJKUnifiedIdeographs}|\p{IsHiragana}|\p{IsKatakana}")] private static partial Regex JapaneseRx();
    [GeneratedRegex(@"^(?:(?<d>事業内容|業務内容|仕事内容|事業)|(?<s>強み|得意)|(?<n>つながりたい\S*|紹介してほしい\S*|会いたい\S*|ニーズ)|(?<h>趣味|特技|マイブーム))\s*[:：]?\s*(?<v>.*)$")] private static partial Regex SheetLabelRx();
    [GeneratedRegex(@"氏名|会社名|役職|紹介者|^No\.?$|メール|電話|業務内容|会場")] private static partial Regex HeaderRx();
    [GeneratedRegex(@"[、,，/／・]")] internal static partial Regex ListSeparatorRx();

    private static readonly (string Host, Action<Sns, string> Set)[] SnsHosts =
    [
        ("instagram.com", (s, v) => s.Instagram ??= v), ("facebook.com", (s, v) => s.Facebook ??= v), ("fb.com", (s, v) => s.Facebook ??= v),
        ("youtube.com", (s, v) => s.YouTube ??= v), ("youtu.be", (s, v) => s.YouTube ??= v), ("x.com", (s, v) => s.Twitter ??= v),
        ("twitter.com", (s, v) => s.Twitter ??= v), ("linkedin.com", (s, v) => s.LinkedIn ??= v), ("line.me", (s, v) => s.Line ??= v),
        ("lin.ee", (s, v) => s.Line ??= v), ("tiktok.com", (s, v) => s.Others.Add(v)), ("note.com", (s, v) => s.Others.Add(v)),
        ("threads.net", (s, v) => s.Others.Add(v)),
    ];

    public static async Task<object> ScanAsync(JsonElement body)
    {
        var type = TextScan.Str(body, "type");
        var images = new List<(string Image, string MediaType)>();
        if (body.TryGetProperty("images", out var list) && list.ValueKind == JsonValueKind.Array)
            images.AddRange(list.EnumerateArray().Select(i => (TextScan.Str(i, "image") ?? "", TextScan.Str(i, "media_type") ?? "image/jpeg")));
        else if (TextScan.Str(body, "image") is { } one)
            images.Add((one, TextScan.Str(body, "media_type") ?? "image/jpeg"));
        if (images.Count == 0 || images.Any(i => i.Image.Length == 0)) throw new ScanError(400, "image_required");
        if (images.Count > (type == "business_card_both_sides" ? 2 : 1)) throw new ScanError(400, "too_many_images");

        var pages = new List<OcrPage>();
        foreach (var (image, mediaType) in images)
        {
            byte[] bytes;
            try { bytes = Convert.FromBase64String(image); }
            catch (FormatException) { throw new ScanError(400, "image_required"); }
            pages.Add(await Ocr.ReadAsync(bytes, mediaType));
        }
        var page = pages[0];

        switch (type)
        {
            case "business_card":
            case "business_card_both_sides":
                return await WithKanaAsync(Fill(pages.SelectMany(p => p.Lines), new Card(), byHeight: true));
            case "personal_sheet":
                return await WithKanaAsync(FillSheet(page.Lines));
            case "business_cards_multi":
                var cards = new List<Card>();
                foreach (var (lines, box) in Clusters(page))
                {
                    var card = Fill(lines, new Card(), byHeight: true);
                    card.Box = box;
                    cards.Add(card);
                }
                await WithKanaAsync(cards.ToArray());
                return cards;
            case "participant_list":
                var rows = Rows(page.Lines).ToArray();
                await WithKanaAsync(rows);
                return rows.Select(r => new
                {
                    r.LastName, r.FirstName, r.LastNameKana, r.FirstNameKana, r.Company, r.Title,
                    email = r.Emails.FirstOrDefault() ?? "", phone = r.Phones.FirstOrDefault() ?? "",
                    needs = Array.Empty<string>(), hobbies = Array.Empty<string>(), r.Address, r.Prefecture, r.City,
                    r.IndustryCategory, r.IndustryDetail, introducer = r.OtherNames.LastOrDefault() ?? "",
                }).ToList();
            default:
                throw new ScanError(400, "invalid_type", $"読み取りの種類 {type} は扱えません。");
        }
    }

    /// <summary>読みの無い日本語名に kakasi の読みを入れる（1 回の呼び出しでまとめて）。</summary>
    private static async Task<object> WithKanaAsync(params Card[] cards)
    {
        var missing = cards.Where(c => c.LastNameKana.Length == 0 && c.FirstNameKana.Length == 0).ToList();
        var kana = await Ocr.KanaAsync(missing.SelectMany(c => new[] { c.LastName, c.FirstName }).ToList());
        for (var i = 0; i < missing.Count; i++)
            (missing[i].LastNameKana, missing[i].FirstNameKana) = (kana[2 * i], kana[2 * i + 1]);
        return cards.Length == 1 ? cards[0] : cards;
    }

    /// <summary>
    /// 行を項目に振り分ける。取れた部分は行から消し、残りから名前を選ぶ（byHeight なら日本語の最も大きい行、
    /// そうでなければ最初の行）。読みはカナだけの行から、名前以外の名前らしい行は OtherNames へ。
    /// </summary>
    private static T Fill<T>(IEnumerable<OcrLine> lines, T card, bool byHeight) where T : Card
    {
        var names = new List<(string Text, OcrLine Line)>();
        var readings = new List<string>();
        foreach (var line in lines)
        {
            var t = Take(EmailRx(), line.Text, m => card.Emails.Add(m.Value));
            t = Take(UrlRx(), t, m => AddUrl(card, m.Value));
            var hasZip = false;
            t = Take(ZipRx(), t, _ => hasZip = true);
            t = Take(PhoneRx(), t, m => { if (!m.Groups["fax"].Success) card.Phones.Add(m.Groups["num"].Value.Replace(' ', '-')); });
            t = Take(SnsLabelRx(), t, m => AddSns(card.Sns, m.Groups["k"].Value, m.Groups["v"].Value));
            t = t.Trim(' ', '　', ':', '：', '|');
            if (t.Length == 0) continue;

            if ((hasZip || PrefectureRx().IsMatch(t)) && card.Address.Length == 0)
            {
                card.Address = Regex.Replace(t, @"^(住所|所在地)\s*[:：]?\s*", "");
                if (PrefectureRx().Match(card.Address) is { Success: true } p)
                    (card.Prefecture, card.City) = (p.Groups["pref"].Value, p.Groups["city"].Value);
            }
            else if (CompanyRx().IsMatch(t) && card.Company.Length == 0)
            {
                // 「合同会社たかはし 代表」のように会社名の後ろに役職が続けば分ける。
                var cut = t.LastIndexOfAny([' ', '　']);
                var tail = cut > 0 ? t[(cut + 1)..] : "";
                if (TitleRx().IsMatch(tail) && CompanyRx().IsMatch(t[..cut])) (t, card.Title) = (t[..cut].Trim(), (card.Title + " " + tail).Trim());
                card.Company = t;
            }
            else
            {
                var tokens = t.Split([' ', '　'], StringSplitOptions.RemoveEmptyEntries);
                var title = string.Join(' ', tokens.Where(w => TitleRx().IsMatch(w)));
                if (title.Length > 0) card.Title = (card.Title + " " + title).Trim();
                var rest = string.Join(' ', tokens.Where(w => !TitleRx().IsMatch(w)));
                if (rest.Length == 0) continue;
                if (KanaRx().IsMatch(rest) && rest.Replace(" ", "").Length >= 2) readings.Add(rest);
                else if (NameLikeRx().IsMatch(rest) && rest.Replace(" ", "").Length is >= 2 and <= 16) names.Add((rest, line));
                else card.Rest.Add(rest);
            }
        }

        var name = byHeight
            ? names.OrderByDescending(n => JapaneseRx().IsMatch(n.Text)).ThenByDescending(n => n.Line.Height).FirstOrDefault()
            : names.FirstOrDefault();
        if (name.Text is not null)
        {
            (card.LastName, card.FirstName) = SplitName(name.Text);
            card.OtherNames.AddRange(names.Where(n => n != name).Select(n => n.Text));
            if (readings.Count > 0 && JapaneseRx().IsMatch(name.Text))
                (card.LastNameKana, card.FirstNameKana) = SplitName(ToKatakana(readings[0]));
        }
        else readings.ForEach(card.Rest.Add);
        return card;
    }

    /// <summary>自己紹介シート: 見出し付きの行（事業内容・強み・つながりたい人・趣味）を先に取り、残りを名刺と同じに。</summary>
    private static Sheet FillSheet(List<OcrLine> lines)
    {
        var sheet = new Sheet();
        var rest = new List<OcrLine>();
        foreach (var line in lines)
        {
            var m = SheetLabelRx().Match(line.Text);
            if (!m.Success) { rest.Add(line); continue; }
            var value = m.Groups["v"].Value.Trim();
            var items = ListSeparatorRx().Split(value).Select(v => v.Trim()).Where(v => v.Length > 0);
            if (m.Groups["d"].Success) sheet.BusinessDescription = value;
            else if (m.Groups["s"].Success) sheet.Strengths = value;
            else if (m.Groups["n"].Success) sheet.Needs.AddRange(items);
            else sheet.Hobbies.AddRange(items);
        }
        Fill(rest, sheet, byHeight: true);
        sheet.FreeText = string.Join('\n', sheet.Rest.Concat(sheet.OtherNames));
        return sheet;
    }

    /// <summary>
    /// 複数枚の写真を名刺ごとに分ける: 行の枠を行の高さの中央値の 2 倍ずつ広げ、重なる行どうしを 1 枚とする。
    /// 名刺の枠はその広げた範囲（写真の内側に収める）。
    /// </summary>
    private static IEnumerable<(List<OcrLine> Lines, Box Box)> Clusters(OcrPage page)
    {
        var lines = page.Lines;
        if (lines.Count == 0) yield break;
        var margin = 2 * lines.Select(l => l.Height).Order().ElementAt(lines.Count / 2);
        var group = Enumerable.Range(0, lines.Count).ToArray();
        int Root(int i) => group[i] == i ? i : group[i] = Root(group[i]);
        for (var i = 0; i < lines.Count; i++)
            for (var j = i + 1; j < lines.Count; j++)
                if (lines[i].Left - margin < lines[j].Right + margin && lines[j].Left - margin < lines[i].Right + margin
                    && lines[i].Top - margin < lines[j].Bottom + margin && lines[j].Top - margin < lines[i].Bottom + margin)
                    group[Root(i)] = Root(j);
        foreach (var cluster in lines.Select((l, i) => (l, i)).GroupBy(x => Root(x.i), x => x.l).OrderBy(g => g.Min(l => l.Top)).ThenBy(g => g.Min(l => l.Left)))
        {
            var left = Math.Max(0, cluster.Min(l => l.Left) - margin);
            var top = Math.Max(0, cluster.Min(l => l.Top) - margin);
            var right = Math.Min(page.Width, cluster.Max(l => l.Right) + margin);
            var bottom = Math.Min(page.Height, cluster.Max(l => l.Bottom) + margin);
            yield return (cluster.ToList(), new Box(left / page.Width, top / page.Height, (right - left) / page.Width, (bottom - top) / page.Height));
        }
    }

    /// <summary>
    /// 参加者一覧: 縦の位置が重なる行を 1 行（表の 1 段）にまとめ、左から順のセルとして読む。見出しの段は飛ばし、
    /// カナだけの段（ふりがな）は次の段の読みにする。名前は最初の名前らしいセル、紹介者は最後のもの。
    /// </summary>
    private static IEnumerable<Card> Rows(List<OcrLine> lines)
    {
        var rows = new List<List<OcrLine>>();
        foreach (var line in lines.OrderBy(l => l.Top))
        {
            var center = (line.Top + line.Bottom) / 2;
            var row = rows.LastOrDefault();
            if (row is not null && center >= row[0].Top && center <= row[0].Bottom) row.Add(line);
            else rows.Add([line]);
        }
        var furigana = new List<OcrLine>();
        foreach (var line in rows)
        {
            // 行の高さの 2 倍より近い断片は同じセル（tesseract が 1 つのセルを分けて読んだもの）。
            var row = new List<OcrLine>();
            foreach (var c in line.OrderBy(l => l.Left))
                if (row.Count > 0 && c.Left - row[^1].Right < 2 * c.Height) row[^1] = row[^1] with { Text = row[^1].Text + " " + c.Text, Right = c.Right };
                else row.Add(c);
            if (row.Count(c => HeaderRx().IsMatch(c.Text)) >= 2) continue;
            if (row.All(c => KanaRx().IsMatch(c.Text))) { furigana = row; continue; }
            var card = Fill(furigana.Take(1).Concat(row), new Card(), byHeight: false);
            furigana = [];
            if (card.LastName.Length > 0) yield return card;
        }
    }

    /// <summary>"山田 太郎" → (山田, 太郎)、"Taro Yamada" → (Yamada, Taro)、空白の無い漢字名は 2 文字目までを姓とする。</summary>
    internal static (string Last, string First) SplitName(string name)
    {
        var parts = name.Split([' ', '　'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (parts.Length == 0) return ("", "");
        if (parts.Length > 1)
            return JapaneseRx().IsMatch(name) ? (parts[0], string.Join(' ', parts[1..])) : (parts[^1], string.Join(' ', parts[..^1]));
        var n = parts[0];
        return !JapaneseRx().IsMatch(n) || n.Length < 2 ? (n, "") : n.Length == 2 ? (n[..1], n[1..]) : (n[..2], n[2..]);
    }

    private static string ToKatakana(string s) => new(s.Select(c => c is >= 'ぁ' and <= 'ゖ' ? (char)(c + 0x60) : c).ToArray());

    private static string Take(Regex rx, string text, Action<Match> found) => rx.Replace(text, m => { found(m); return " "; });

    private static void AddUrl(Card card, string url)
    {
        var host = Regex.Replace(url, @"^(https?://)?(www\.)?", "", RegexOptions.IgnoreCase);
        var sns = SnsHosts.FirstOrDefault(h => host.StartsWith(h.Host, StringComparison.OrdinalIgnoreCase));
        if (sns.Set is not null) sns.Set(card.Sns, url);
        else if (card.Url.Length == 0) card.Url = url;
    }

    private static void AddSns(Sns sns, string kind, string value)
    {
        switch (kind.ToUpperInvariant())
        {
            case "LINE": sns.Line ??= value; break;
            case "FACEBOOK": sns.Facebook ??= value; break;
            case "YOUTUBE": sns.YouTube ??= value; break;
            case "TWITTER" or "X": sns.Twitter ??= value; break;
            case "LINKEDIN": sns.LinkedIn ??= value; break;
            case "TIKTOK": sns.Others.Add("TikTok: " + value); break;
            default: sns.Instagram ??= value; break;
        }
    }
}
