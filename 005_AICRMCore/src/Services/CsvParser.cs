/*
 * Splits CSV text into rows of cells in a single pass driven by a quote flag. Inside quotes, every
 * character goes into the current cell, including commas and line breaks, and a doubled quote
 * yields one literal quote. Outside quotes, a comma ends a cell and CR, LF or CRLF ends a row.
 */
namespace AI_CRM.Core.Services;

/// <summary>
/// RFC 4180 形式のCSVを「行→列リスト」に分解する共有ユーティリティ。
/// 引用内の改行/カンマ/""(=エスケープ)/CRLF を正しく扱う。
/// </summary>
public static class CsvParser
{
    public static List<List<string>> Parse(string text)
    {
        var rows = new List<List<string>>();
        var current = new List<string>();
        var cell = new System.Text.StringBuilder();
        var inQuotes = false;

        for (var i = 0; i < text.Length; i++)
        {
            var c = text[i];
            if (inQuotes)
            {
                if (c == '"')
                {
                    if (i + 1 < text.Length && text[i + 1] == '"')
                    {
                        cell.Append('"');
                        i++;
                    }
                    else
                    {
                        inQuotes = false;
                    }
                }
                else
                {
                    cell.Append(c);
                }
            }
            else if (c == '"') { inQuotes = true; }
            else if (c == ',') { current.Add(cell.ToString()); cell.Clear(); }
            else if (c == '\r' || c == '\n')
            {
                current.Add(cell.ToString()); cell.Clear();
                rows.Add(current); current = new List<string>();
                // CRLF is consumed as one break, so Windows-style files do not gain an empty row
                // after every line.
                if (c == '\r' && i + 1 < text.Length && text[i + 1] == '\n')
                {
                    i++;
                }
            }
            else { cell.Append(c); }
        }
        // When the text ends in a line break, both the cell and the row are empty, so no extra row
        // is added. A blank line in the middle of the text still becomes a row holding one empty
        // cell.
        if (cell.Length > 0 || current.Count > 0)
        {
            current.Add(cell.ToString());
            rows.Add(current);
        }
        return rows;
    }
}
