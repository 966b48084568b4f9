/*
 * Both methods turn the same customer list into a complete file held in memory and return its
 * bytes as an already completed task. They write the same ten columns in the same order. The
 * headings come from the shared CsvHeaders array, and each row's field order is repeated by hand
 * in each method.
 */
using System.Globalization;
using System.Text;
using AI_CRM.Core.Domain.Entities;
using AI_CRM.Core.Interfaces;
using ClosedXML.Excel;
using CsvHelper;
using CsvHelper.Configuration;

namespace AI_CRM.Services
{
    public class ExportService : IExportService
    {
        /// <summary>
        /// The order here must match the order of the fields written in both methods, so adding or
        /// moving a column means editing all three places.
        /// </summary>
        private static readonly string[] CsvHeaders =
            { "氏名", "会社名", "役職", "メールアドレス", "電話番号", "住所",
              "セグメント", "ランク", "最終接触日", "登録日" };

        public Task<byte[]> ExportToCsvAsync(IEnumerable<Customer> customers)
        {
            using var ms = new MemoryStream();
            // Passing true makes StreamWriter write the UTF-8 byte-order mark at the start of the
            // empty stream, before the heading row.
            using var writer = new StreamWriter(ms, new UTF8Encoding(true)); // BOM付きUTF-8
            var config = new CsvConfiguration(CultureInfo.InvariantCulture) { HasHeaderRecord = true };
            using var csv = new CsvWriter(writer, config, leaveOpen: false);

            foreach (var h in CsvHeaders) csv.WriteField(h);
            csv.NextRecord();

            foreach (var c in customers)
            {
                csv.WriteField(c.Name);
                csv.WriteField(c.Company);
                csv.WriteField(c.Title);
                // FirstOrDefault gives null when there is no address, so the cell becomes an empty
                // string.
                csv.WriteField(c.EmailAddresses.FirstOrDefault()?.Value ?? "");
                csv.WriteField(c.PhoneNumbers.FirstOrDefault()?.Value ?? "");
                csv.WriteField(c.Address);
                csv.WriteField(c.Segment.ToString());
                csv.WriteField(c.Rank?.ToString());
                // The invariant culture is passed so the "/" in this custom format stays a slash
                // rather than becoming the current culture's date separator.
                csv.WriteField(c.LastContactedAt?.ToString("yyyy/MM/dd", CultureInfo.InvariantCulture) ?? "");
                csv.WriteField(c.CreatedAt.ToString("yyyy/MM/dd", CultureInfo.InvariantCulture));
                csv.NextRecord();
            }
            // Both flushes are needed before ToArray, or rows still held in the buffers would be
            // missing from the result.
            csv.Flush();
            writer.Flush();
            return Task.FromResult(ms.ToArray());
        }

        public Task<byte[]> ExportToExcelAsync(IEnumerable<Customer> customers)
        {
            using var wb = new XLWorkbook();
            var ws = wb.Worksheets.Add("顧客一覧");

            // ClosedXML cells are numbered from 1, so headings fill row 1 and customer rows start
            // at row 2.
            for (int col = 0; col < CsvHeaders.Length; col++)
            {
                var cell = ws.Cell(1, col + 1);
                cell.Value = CsvHeaders[col];
                cell.Style.Font.Bold = true;
            }

            int row = 2;
            foreach (var c in customers)
            {
                ws.Cell(row, 1).Value = c.Name;
                ws.Cell(row, 2).Value = c.Company;
                ws.Cell(row, 3).Value = c.Title;
                ws.Cell(row, 4).Value = c.EmailAddresses.FirstOrDefault()?.Value ?? "";
                ws.Cell(row, 5).Value = c.PhoneNumbers.FirstOrDefault()?.Value ?? "";
                ws.Cell(row, 6).Value = c.Address;
                ws.Cell(row, 7).Value = c.Segment.ToString();
                ws.Cell(row, 8).Value = c.Rank?.ToString();
                // Dates are stored as text in this format, not as spreadsheet date values.
                ws.Cell(row, 9).Value = c.LastContactedAt?.ToString("yyyy/MM/dd", CultureInfo.InvariantCulture) ?? "";
                ws.Cell(row, 10).Value = c.CreatedAt.ToString("yyyy/MM/dd", CultureInfo.InvariantCulture);
                row++;
            }

            // This runs after all rows are written, so column widths fit the longest value.
            ws.Columns().AdjustToContents();

            using var ms = new MemoryStream();
            wb.SaveAs(ms);
            return Task.FromResult(ms.ToArray());
        }
    }
}
