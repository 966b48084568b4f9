/*
 * Reading through the web API as the program wires it (typed HttpClient, API answered by
 * FakeApiHandler): QR codes read by ZXingQrCodeReader with positions as 0–1 fractions, a
 * multi-card photo whose QR codes go to the card they lie on, and the kana backfill.
 */
using System.Text.Json;
using AI_CRM.Core.Domain.Entities;
using AI_CRM.Core.Interfaces;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace AI_CRM.Tests.Services;

public class ScanTests
{
    [Fact]
    public async Task A_qr_code_is_read_with_its_place_as_fractions_of_the_image()
    {
        await using var host = await ServiceTestHost.StartAsync();
        var image = ServiceTestHost.WriteQrImage(Path.Combine(host.Dir, "qr.png"), 600, 400, ("https://lin.ee/abc123", 400, 100, 160));

        var qr = Assert.Single(host.Get<IQrCodeReader>().Read(image));
        Assert.Equal("https://lin.ee/abc123", qr.Text);
        Assert.Equal(480.0 / 600, qr.Location.X + qr.Location.Width / 2, 0.02);
        Assert.Equal(180.0 / 400, qr.Location.Y + qr.Location.Height / 2, 0.02);
        Assert.Empty(host.Get<IQrCodeReader>().Read(Path.Combine(host.Dir, "missing.png")));
    }

    [Fact]
    public async Task Each_card_of_a_multi_card_photo_gets_the_qr_code_printed_on_it()
    {
        var api = new FakeApiHandler((_, _) => new[]
        {
            new { lastName = "山田", firstName = "太郎", box = new { x = 0.0, y = 0.0, width = 0.5, height = 1.0 } },
            new { lastName = "佐藤", firstName = "花子", box = new { x = 0.5, y = 0.0, width = 0.5, height = 1.0 } },
        });
        await using var host = await ServiceTestHost.StartAsync(api: api);
        var photo = ServiceTestHost.WriteQrImage(Path.Combine(host.Dir, "cards.png"), 800, 400,
            ("https://www.instagram.com/yamada_taro", 60, 120, 160), ("https://x.com/sato_hanako", 560, 120, 160));

        var cards = await host.Get<ICardScanService>().AnalyzeMultipleBusinessCardsAsync(photo);

        Assert.Equal("/v1/scan", Assert.Single(api.Requests).Path);
        Assert.Equal(("山田", "https://www.instagram.com/yamada_taro", null), (cards![0].LastName, cards[0].Sns.Instagram, cards[0].Sns.Twitter));
        Assert.Equal(("佐藤", "https://x.com/sato_hanako", null), (cards[1].LastName, cards[1].Sns.Twitter, cards[1].Sns.Instagram));
    }

    [Fact]
    public async Task Kana_backfill_fills_readings_the_api_returns()
    {
        var readings = new Dictionary<string, string> { ["山田"] = "ヤマダ", ["太郎"] = "タロウ" };
        var api = new FakeApiHandler((_, body) => body.GetProperty("names").EnumerateArray()
            .Where(n => readings.ContainsKey(n.GetProperty("lastName").GetString()!))
            .Select(n => new
            {
                id = n.GetProperty("id").GetInt32(),
                lastNameKana = readings[n.GetProperty("lastName").GetString()!],
                firstNameKana = readings.GetValueOrDefault(n.GetProperty("firstName").GetString()!, ""),
            }).ToList());
        await using var host = await ServiceTestHost.StartAsync(api: api);
        var ids = await host.InScopeAsync(async sp =>
        {
            var repo = sp.GetRequiredService<ICustomerRepository>();
            var yamada = await repo.AddAsync(new Customer { LastName = "山田", FirstName = "太郎", CreatedAt = DateTime.Now });
            var kato = await repo.AddAsync(new Customer { LastName = "加藤", FirstName = "一", CreatedAt = DateTime.Now });
            await repo.AddAsync(new Customer { LastName = "伊藤", LastNameKana = "イトウ", CreatedAt = DateTime.Now });
            return (yamada.Id, kato.Id);
        });

        var result = await host.InScopeAsync(sp => sp.GetRequiredService<IKanaBackfillService>().BackfillAsync());

        Assert.Equal((1, 1, 0), (result.Updated, result.Skipped, result.Failed));
        Assert.Equal(2, Assert.Single(api.Requests).Body.GetProperty("names").GetArrayLength());
        var (yamadaRow, katoRow) = await host.InScopeAsync(async sp =>
        {
            var repo = sp.GetRequiredService<ICustomerRepository>();
            return (await repo.GetByIdAsync(ids.Item1), await repo.GetByIdAsync(ids.Item2));
        });
        Assert.Equal(("ヤマダ", "タロウ"), (yamadaRow!.LastNameKana, yamadaRow.FirstNameKana));
        Assert.True(string.IsNullOrEmpty(katoRow!.LastNameKana));
    }
}
