/*
 * Turns a contacts CSV export into a list of import rows with name, company, title, email and
 * phone. The whole file is read as text and split into rows by CsvParser, and the first row is
 * taken as the header. BuildHeaderIndex maps each header name to its column, and Pick resolves
 * each field through its alias list against that map. Blank lines and rows with none of the key
 * fields are dropped, so the result holds only rows with something to import.
 */
using AI_CRM.Core.Domain.Results;
using AI_CRM.Core.Interfaces;

namespace AI_CRM.Core.Services;

public class ContactsCsvImportService : IContactsCsvImportService
{
    // アップロードされたCSVが使いうるヘッダー名の候補。端末・アプリの差を吸収するため
    // 複数候補を順に見る(どれもヒットしなければ空欄のまま)。
    private static readonly Dictionary<string, string[]> FieldAliases = new()
    {
        ["lastName"] = new[] { "Last Name", "Family Name", "姓" },
        ["firstName"] = new[] { "First Name", "Given Name", "名" },
        ["company"] = new[] { "Company", "Organization Name", "Organization 1 - Name", "会社" },
        ["title"] = new[] { "Job Title", "Organization Title", "Organization 1 - Title", "役職" },
        ["email"] = new[] { "E-mail Address", "E-mail 1 - Value", "E-mail 2 Address", "電子メール アドレス", "電子メール アドレス 2" },
        ["phone"] = new[] { "Mobile Phone", "Business Phone", "Home Phone", "Phone 1 - Value", "携帯電話", "勤務先電話", "自宅電話" },
    };

    public async Task<IList<ContactImportResult>> ParseAsync(string csvPath)
    {
        // BOM付きUTF-8だとReadToEndがBOMを先頭文字に残してしまうため detectEncoding を立てて防ぐ。
        using var reader = new StreamReader(csvPath, new System.Text.UTF8Encoding(false), detectEncodingFromByteOrderMarks: true);
        var rows = CsvParser.Parse(await reader.ReadToEndAsync());
        // A file that is empty or holds only a header yields an empty list, because row 0 is
        // always treated as the header.
        if (rows.Count < 2)
        {
            return new List<ContactImportResult>();
        }

        var headerIndex = BuildHeaderIndex(rows[0]);
        var results = new List<ContactImportResult>();
        for (var i = 1; i < rows.Count; i++)
        {
            var cols = rows[i];
            // 空行(全列空白)はスキップ。
            if (cols.All(string.IsNullOrWhiteSpace))
            {
                continue;
            }
            // Each field is resolved on its own, so one row may take its phone from one column and
            // its email from a column of a different naming scheme, depending on which aliases are
            // present.
            var row = new ContactImportResult
            {
                LastName = Pick(cols, headerIndex, "lastName"),
                FirstName = Pick(cols, headerIndex, "firstName"),
                Company = Pick(cols, headerIndex, "company"),
                Title = Pick(cols, headerIndex, "title"),
                Email = Pick(cols, headerIndex, "email"),
                Phone = Pick(cols, headerIndex, "phone"),
            };
            // 全項目空はスキップ。
            if (string.IsNullOrWhiteSpace(row.LastName) && string.IsNullOrWhiteSpace(row.FirstName)
                && string.IsNullOrWhiteSpace(row.Company) && string.IsNullOrWhiteSpace(row.Email)
                && string.IsNullOrWhiteSpace(row.Phone))
            {
                continue;
            }
            results.Add(row);
        }
        return results;
    }

    /// <summary>
    /// Keys are trimmed and compared case-insensitively, so a header " last name " matches the
    /// alias "Last Name". Blank headers are ignored, and when a header name repeats, the leftmost
    /// column wins.
    /// </summary>
    private static Dictionary<string, int> BuildHeaderIndex(IList<string> headers)
    {
        var dict = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        for (var i = 0; i < headers.Count; i++)
        {
            var name = headers[i].Trim();
            if (name.Length > 0 && !dict.ContainsKey(name))
            {
                dict[name] = i;
            }
        }
        return dict;
    }

    /// <summary>
    /// Aliases are tried in their declared order, and the first non-blank trimmed value wins. For
    /// example, with an empty Mobile Phone and a Business Phone of "03-1234", phone becomes
    /// "03-1234". The idx &lt; cols.Count check covers rows shorter than the header, and an empty
    /// string comes back when nothing matches.
    /// </summary>
    private static string Pick(IList<string> cols, Dictionary<string, int> headerIndex, string field)
    {
        foreach (var alias in FieldAliases[field])
        {
            if (headerIndex.TryGetValue(alias, out var idx) && idx < cols.Count)
            {
                var s = cols[idx].Trim();
                if (s.Length > 0)
                {
                    return s;
                }
            }
        }
        return string.Empty;
    }
}
