/*
 * Customer export to CSV (UTF-8 with BOM) and Excel, and the two CSV imports (HubSpot and address
 * book exports), through the registered services.
 */
using System.Text;
using AI_CRM.Core.Domain.Entities;
using AI_CRM.Core.Interfaces;
using ClosedXML.Excel;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace AI_CRM.Tests.Services;

public class ExportImportTests
{
    /// <summary>
    /// One email and one phone, so the fourth and fifth CSV columns have known values.
    /// </summary>
    private static Customer Sample() => new()
    {
        LastName = "山田", FirstName = "太郎", Company = "株式会社ミドリ", Title = "部長",
        Address = "東京都港区1-2-3", Segment = "一般", Rank = "A", CreatedAt = new DateTime(2024, 4, 1),
        EmailAddresses = [new EmailAddress { Value = "taro@example.jp" }],
        PhoneNumbers = [new PhoneNumber { Value = "03-1234-5678" }],
    };

    [Fact]
    public async Task Customers_export_to_csv_and_excel()
    {
        await using var host = await ServiceTestHost.StartAsync();
        var (csv, xlsx) = await host.InScopeAsync(async sp =>
        {
            var export = sp.GetRequiredService<IExportService>();
            // The second customer has no rank, as imported customers have.
            Customer[] rows = [Sample(), new() { LastName = "佐藤", Segment = "" }];
            return (await export.ExportToCsvAsync(rows), await export.ExportToExcelAsync(rows));
        });

        // The first three bytes must be the UTF-8 byte order mark. The rest is decoded as text.
        Assert.Equal(Encoding.UTF8.GetPreamble(), csv[..3]);
        // RemoveEmptyEntries drops the empty piece left after the final CRLF.
        var lines = Encoding.UTF8.GetString(csv[3..]).Split("\r\n", StringSplitOptions.RemoveEmptyEntries);
        Assert.StartsWith("氏名,会社名,役職,メールアドレス", lines[0]);
        // The name column joins last and first name with a space, and the row follows the header's
        // order.
        Assert.StartsWith("山田 太郎,株式会社ミドリ,部長,taro@example.jp,03-1234-5678,東京都港区1-2-3,一般,A", lines[1]);

        // The Excel bytes are read back with ClosedXML. Row 1 holds headers and row 2 the first
        // customer, with the email in column 4 as in the CSV.
        using var book = new XLWorkbook(new MemoryStream(xlsx));
        var sheet = book.Worksheet("顧客一覧");
        Assert.Equal("氏名", sheet.Cell(1, 1).GetString());
        Assert.Equal("山田 太郎", sheet.Cell(2, 1).GetString());
        Assert.Equal("taro@example.jp", sheet.Cell(2, 4).GetString());
    }

    [Fact]
    public async Task HubSpot_and_address_book_csv_files_are_read_by_their_headers()
    {
        await using var host = await ServiceTestHost.StartAsync();
        var hubspot = Path.Combine(host.Dir, "hubspot.csv");
        // Written with a BOM and LF line endings. The quoted company contains a comma and must
        // stay one field.
        await File.WriteAllTextAsync(hubspot,
            "Eメール,姓,名,Associated Company (Primary),電話番号,都道府県／地域,コンタクト担当者\n" +
            "hanako@example.jp,佐藤,花子,\"株式会社ソラ, 本社\",090-1111-2222,大阪府,鈴木\n", new UTF8Encoding(true));
        var contacts = Path.Combine(host.Dir, "contacts.csv");
        // Written without a BOM. The last row has only empty fields, so Assert.Single below
        // requires the parser to drop it.
        await File.WriteAllTextAsync(contacts,
            "First Name,Last Name,Organization 1 - Name,Organization 1 - Title,E-mail 1 - Value,Phone 1 - Value\n" +
            "Jiro,Tanaka,Umi Inc.,CTO,jiro@example.com,+81 3 0000 1111\n,,,,,\n");

        var h = Assert.Single(await host.Get<IHubSpotCsvImportService>().ParseAsync(hubspot));
        Assert.Equal(("佐藤", "花子", "hanako@example.jp", "株式会社ソラ, 本社", "大阪府", "鈴木"),
            (h.LastName, h.FirstName, h.Email, h.Company, h.Region, h.AssignedTo));

        var c = Assert.Single(await host.Get<IContactsCsvImportService>().ParseAsync(contacts));
        Assert.Equal(("Tanaka", "Jiro", "Umi Inc.", "CTO", "jiro@example.com", "+81 3 0000 1111"),
            (c.LastName, c.FirstName, c.Company, c.Title, c.Email, c.Phone));
    }
}
