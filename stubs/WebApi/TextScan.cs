/*
 * POST /v1/scan-text of the stand-in: participant_csv turns each CSV row into a participant by the
 * given mapping (field key → column heading; with no mapping the headings are recognised by their
 * usual Japanese and English names), kana_generate gives name readings through kakasi.
 */
using System.Text;
using System.Text.Json;

namespace AI_CRM.Stubs.WebApi;

public static class TextScan
{
    /// <summary>見出しから項目を見分ける語（先に書いたものを優先。"name"/"nameKana" は氏名をまとめた列）。</summary>
    private static readonly (string Field, string[] Words)[] Headings =
    [
        ("introducer", ["紹介者"]), ("nameKana", ["フリガナ", "ふりがな", "よみ", "カナ"]), ("company", ["会社", "企業", "所属", "屋号", "company"]),
        ("email", ["メール", "mail"]), ("phone", ["電話", "tel", "携帯", "phone"]), ("address", ["住所", "address"]),
        ("title", ["役職", "肩書", "title"]), ("needs", ["つながりたい", "紹介してほしい", "ニーズ"]), ("hobbies", ["趣味"]),
        ("industryDetail", ["業種", "業務内容"]), ("lastName", ["姓", "苗字", "last"]), ("firstName", ["first"]),
        ("name", ["氏名", "名前", "name"]),
    ];

    public static string? Str(JsonElement e, string name) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    public static Task<object> RunAsync(JsonElement body) => Str(body, "type") switch
    {
        "participant_csv" => ParticipantsAsync(Str(body, "csv") ?? "", body.TryGetProperty("mapping", out var m) && m.ValueKind == JsonValueKind.Object
            ? m.EnumerateObject().Where(p => p.Value.ValueKind == JsonValueKind.String).ToDictionary(p => p.Name, p => p.Value.GetString()!)
            : []),
        "kana_generate" => KanaAsync(body),
        var type => throw new ScanError(400, "invalid_type", $"読み取りの種類 {type} は扱えません。"),
    };

    private static async Task<object> KanaAsync(JsonElement body)
    {
        var names = body.TryGetProperty("names", out var n) && n.ValueKind == JsonValueKind.Array ? n.EnumerateArray().ToList() : [];
        var kana = await Ocr.KanaAsync(names.SelectMany(x => new[] { Str(x, "lastName") ?? "", Str(x, "firstName") ?? "" }).ToList());
        return names.Select((x, i) => new
        {
            id = x.TryGetProperty("id", out var id) && id.ValueKind == JsonValueKind.Number ? id.GetInt32() : 0,
            lastNameKana = kana[2 * i],
            firstNameKana = kana[2 * i + 1],
        }).ToList();
    }

    private static async Task<object> ParticipantsAsync(string csv, Dictionary<string, string> mapping)
    {
        var rows = ParseCsv(csv);
        if (rows.Count == 0) return Array.Empty<object>();
        var header = rows[0].Select(h => h.Trim()).ToList();
        var columns = mapping.Count > 0
            ? mapping.Where(p => header.Contains(p.Value)).ToDictionary(p => p.Key, p => header.IndexOf(p.Value))
            : new Dictionary<string, int>();
        if (mapping.Count == 0)
            for (var i = 0; i < header.Count; i++)
            {
                var h = header[i].ToLowerInvariant();
                var field = h is "名" or "名前（名）" ? "firstName"
                    : Headings.FirstOrDefault(x => x.Words.Any(w => h.Contains(w, StringComparison.OrdinalIgnoreCase))).Field;
                if (field is not null) columns.TryAdd(field, i);
            }

        var people = new List<Card>();
        var extras = new List<(string Needs, string Hobbies, string Introducer, string Industry)>();
        foreach (var row in rows.Skip(1).Where(r => r.Any(c => c.Trim().Length > 0)))
        {
            string Get(string field) => columns.TryGetValue(field, out var i) && i < row.Count ? row[i].Trim() : "";
            var card = new Card { LastName = Get("lastName"), FirstName = Get("firstName"), Company = Get("company"), Title = Get("title"), Address = Get("address") };
            if (card.LastName.Length == 0 && card.FirstName.Length == 0) (card.LastName, card.FirstName) = CardReader.SplitName(Get("name"));
            (card.LastNameKana, card.FirstNameKana) = Get("lastNameKana") is { Length: > 0 } lk ? (lk, Get("firstNameKana")) : CardReader.SplitName(Get("nameKana"));
            if (Get("email") is { Length: > 0 } email) card.Emails.Add(email);
            if (Get("phone") is { Length: > 0 } phone) card.Phones.Add(phone);
            if (CardReader.PrefectureRx().Match(card.Address) is { Success: true } p)
                (card.Prefecture, card.City) = (p.Groups["pref"].Value, p.Groups["city"].Value);
            card.Prefecture = Get("prefecture") is { Length: > 0 } pref ? pref : card.Prefecture;
            card.City = Get("city") is { Length: > 0 } city ? city : card.City;
            card.IndustryCategory = Get("industryCategory");
            people.Add(card);
            extras.Add((Get("needs"), Get("hobbies"), Get("introducer"), Get("industryDetail")));
        }

        var missing = people.Where(c => c.LastNameKana.Length == 0 && c.FirstNameKana.Length == 0).ToList();
        var kana = await Ocr.KanaAsync(missing.SelectMany(c => new[] { c.LastName, c.FirstName }).ToList());
        for (var i = 0; i < missing.Count; i++) (missing[i].LastNameKana, missing[i].FirstNameKana) = (kana[2 * i], kana[2 * i + 1]);

        static string[] Items(string s) => CardReader.ListSeparatorRx().Split(s).Select(x => x.Trim()).Where(x => x.Length > 0).ToArray();
        return people.Select((c, i) => new
        {
            c.LastName, c.FirstName, c.LastNameKana, c.FirstNameKana, c.Company, c.Title,
            email = c.Emails.FirstOrDefault() ?? "", phone = c.Phones.FirstOrDefault() ?? "",
            needs = Items(extras[i].Needs), hobbies = Items(extras[i].Hobbies), c.Address, c.Prefecture, c.City,
            c.IndustryCategory, industryDetail = extras[i].Industry, introducer = extras[i].Introducer,
        }).ToList();
    }

    /// <summary>RFC 4180 の CSV（引用符・二重引用符・セル内改行）を行とセルに分ける。</summary>
    private static List<List<string>> ParseCsv(string csv)
    {
        var rows = new List<List<string>>();
        var row = new List<string>();
        var cell = new StringBuilder();
        var quoted = false;
        for (var i = 0; i < csv.Length; i++)
        {
            var c = csv[i];
            if (quoted)
            {
                if (c == '"' && i + 1 < csv.Length && csv[i + 1] == '"') { cell.Append('"'); i++; }
                else if (c == '"') quoted = false;
                else cell.Append(c);
            }
            else if (c == '"') quoted = true;
            else if (c == ',') { row.Add(cell.ToString()); cell.Clear(); }
            else if (c == '\n' || c == '\r')
            {
                if (c == '\r' && i + 1 < csv.Length && csv[i + 1] == '\n') i++;
                row.Add(cell.ToString()); cell.Clear();
                rows.Add(row); row = [];
            }
            else if (c != '\uFEFF') cell.Append(c);
        }
        if (cell.Length > 0 || row.Count > 0) { row.Add(cell.ToString()); rows.Add(row); }
        return rows;
    }
}
