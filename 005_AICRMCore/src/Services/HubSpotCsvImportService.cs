/*
 * Reads a contact CSV export and turns each data row into a contact result. The first parsed row
 * is the header; known header texts map to logical field names, and later rows are read through
 * that column index, so column order in the file does not matter. Unknown headers are ignored, and
 * a field with no column yields an empty string.
 */
using System.IO;
using System.Text;
using AI_CRM.Core.Domain.Results;
using AI_CRM.Core.Interfaces;

namespace AI_CRM.Core.Services;

/// <summary>
/// HubSpot の顧客 CSV を解析して <see cref="HubSpotContactResult"/> 列を返す。
/// ヘッダ名が見つからない場合は空文字列を格納する。
/// </summary>
public class HubSpotCsvImportService : IHubSpotCsvImportService
{
    // ヘッダ名 → 論理フィールド名のマッピング
    private static readonly Dictionary<string, string> ColumnAliases = new(StringComparer.Ordinal)
    {
        ["名"] = "firstName",
        ["姓"] = "lastName",
        ["Eメール"] = "email",
        ["Associated Company (Primary)"] = "company",
        ["電話番号"] = "phone",
        ["都道府県／地域"] = "region",
        ["LinkedInアカウント"] = "linkedin",
        ["コンタクト担当者"] = "assignedTo",
        ["最近セールスEメールが開封された日"] = "lastEmailOpenedAt",
    };

    /// <inheritdoc />
    public async Task<IList<HubSpotContactResult>> ParseAsync(string csvPath)
    {
        // With byte-order-mark detection on, a BOM picks the encoding; without one, the file is
        // read as UTF-8.
        using var reader = new StreamReader(csvPath, new UTF8Encoding(false), true);
        var text = await reader.ReadToEndAsync();
        var rows = CsvParser.Parse(text);
        // A file with only a header row, or with nothing at all, returns an empty list.
        if (rows.Count < 2)
        {
            return [];
        }

        var headers = rows[0];
        var columnIndex = BuildColumnIndex(headers);

        var results = new List<HubSpotContactResult>();
        for (var i = 1; i < rows.Count; i++)
        {
            var cols = rows[i];
            // Rows whose every cell is blank, such as a trailing empty line, are skipped rather
            // than producing an empty contact.
            if (cols.All(string.IsNullOrWhiteSpace))
            {
                continue;
            }

            results.Add(new HubSpotContactResult
            {
                FirstName = Get(cols, columnIndex, "firstName"),
                LastName = Get(cols, columnIndex, "lastName"),
                Email = Get(cols, columnIndex, "email"),
                Company = Get(cols, columnIndex, "company"),
                Phone = Get(cols, columnIndex, "phone"),
                Region = Get(cols, columnIndex, "region"),
                LinkedIn = Get(cols, columnIndex, "linkedin"),
                AssignedTo = Get(cols, columnIndex, "assignedTo"),
                LastEmailOpenedAt = ParseDate(Get(cols, columnIndex, "lastEmailOpenedAt")),
            });
        }

        return results;
    }

    private static Dictionary<string, int> BuildColumnIndex(IList<string> headers)
    {
        var index = new Dictionary<string, int>(StringComparer.Ordinal);
        for (var i = 0; i < headers.Count; i++)
        {
            var header = headers[i].Trim();
            // The header match is exact and case-sensitive after trimming; if the same header
            // appears twice, the later column wins.
            if (ColumnAliases.TryGetValue(header, out var field))
            {
                index[field] = i;
            }
        }

        return index;
    }

    private static string Get(IList<string> cols, Dictionary<string, int> idx, string key)
    {
        // A row shorter than the header, or a field with no mapped column, gives "" instead of
        // throwing.
        if (!idx.TryGetValue(key, out var i) || i >= cols.Count)
        {
            return "";
        }

        return cols[i].Trim();
    }

    private static DateTime? ParseDate(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        // Parsing uses the current culture, and text that does not parse becomes null rather than
        // failing the import.
        return DateTime.TryParse(value, out var dt) ? dt : null;
    }
}
