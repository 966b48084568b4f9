/*
 * The text rules mail, import and contact sync rest on: template placeholders, the mail footer,
 * CSV splitting, vCard building, tag-name keys, SNS links in card QR codes, the area lists of the
 * customer filters, and the card result kept inside a mobile-import analysis.
 */
using AI_CRM.Core.Domain;
using AI_CRM.Core.Domain.Entities;
using AI_CRM.Core.Domain.Enums;
using AI_CRM.Core.Domain.Results;
using AI_CRM.Core.MobileInbox.Import;
using AI_CRM.Core.Services;
using Xunit;

namespace AI_CRM.Tests.Core;

public sealed class TextRulesTests
{
    private static Customer Yamada() => new()
    {
        LastName = "山田", FirstName = "太郎", Company = "山田商事", LastNameKana = "ヤマダ",
        Title = "部長", Address = "東京都新宿区1-2;3F",
        EmailAddresses = [new EmailAddress { Value = "taro@example.jp" }],
        PhoneNumbers = [new PhoneNumber { Value = "03-1234-5678" }],
    };

    [Fact]
    public void PlaceholdersResolveCustomerEventAndSender()
    {
        var settings = new InMemorySecureSettings();
        settings.Set(PlaceholderResolverService.SenderNameKey, "佐藤");
        var text = new PlaceholderResolverService(settings).Resolve(
            "{{氏名}}様（{{会社名}} {{役職}}）{{イベント名}} {{開催日}} {{開催場所}} {{メールアドレス}} {{自分の名前}}{{自分の会社}}",
            Yamada(), new Event { Name = "交流会", EventDate = new DateTime(2025, 3, 7), Location = "渋谷" });
        Assert.Equal("山田太郎様（山田商事 部長）交流会 2025年3月7日 渋谷 taro@example.jp 佐藤", text);
        Assert.Equal("山田様 ", new PlaceholderResolverService().Resolve("{{姓}}様 {{イベント名}}", Yamada(), null));
    }

    [Fact]
    public void FooterAddsSignatureAndOptOutNoteOnce()
    {
        var settings = new InMemorySecureSettings();
        settings.Set(EmailFooterSettings.SignatureKey, "山田商事\n佐藤");
        var footer = EmailFooterSettings.Load(settings); // 未設定のフラグは有効
        var body = EmailFooterComposer.Append("本文\n\n", false, footer);
        Assert.Equal("本文\n\n山田商事\n佐藤\n\n" + EmailFooterComposer.OptOutNote + "\n", body);
        Assert.Equal(body, EmailFooterComposer.Append(body, false, footer));
        Assert.Equal("配信停止はこちら", EmailFooterComposer.Append("配信停止はこちら", false,
            footer with { AppendSignature = false }));

        var html = EmailFooterComposer.Append("<html><body><p>本文</p></BODY></html>", true,
            new EmailFooterSettings(true, "A&B", false));
        Assert.Equal("<html><body><p>本文</p><p>A&amp;B</p></BODY></html>", html);
    }

    [Fact]
    public void CsvParserHandlesQuotesCommasAndLineBreaks()
    {
        var rows = CsvParser.Parse("姓,名,メモ\r\n山田,\"太,郎\",\"1行目\n\"\"引用\"\"\"\r\n\r\n佐藤,花子,\n");
        Assert.Equal(
            [["姓", "名", "メモ"], ["山田", "太,郎", "1行目\n\"引用\""], [""], ["佐藤", "花子", ""]],
            rows);
    }

    [Fact]
    public void VCardCarriesTheCustomerEscapedAndFolded()
    {
        var card = VCardBuilder.Build(Yamada(), "uid-1", new byte[200]);
        var lines = card.Split("\r\n");
        Assert.Equal(["BEGIN:VCARD", "VERSION:3.0", "N:山田;太郎;;;", "FN:山田 太郎", "X-PHONETIC-LAST-NAME:ヤマダ",
            "ORG:山田商事", "TITLE:部長", "EMAIL;TYPE=INTERNET:taro@example.jp", "TEL;TYPE=VOICE:03-1234-5678",
            @"ADR;TYPE=WORK:;;東京都新宿区1-2\;3F;;;;"], lines[..10]);
        Assert.All(lines, l => Assert.True(l.Length <= 75));
        Assert.Equal(["UID:uid-1", "END:VCARD", ""], lines[^3..]);

        var group = VCardBuilder.BuildGroup("営業,1課", "g-1", ["m1", " ", "m2"]);
        Assert.True(VCardBuilder.IsGroupVCard(group));
        Assert.False(VCardBuilder.IsGroupVCard(card));
        var (name, members) = VCardBuilder.ParseGroup(group);
        Assert.Equal(("営業,1課", "m1|m2"), (name, string.Join("|", members)));
    }

    [Fact]
    public void TagNamesDifferingInWidthCaseOrSpacesShareOneKey() =>
        Assert.Equal(["dx", "dx", "dx", "it 導入"],
            new[] { "DX", " ＤＸ ", "dx\u3000", "ＩＴ 導入" }.Select(TagNameNormalizer.Normalize));

    [Fact]
    public void QrLinksFillTheMatchingSnsSlots()
    {
        var card = new BusinessCardExtractResult { Sns = { Instagram = "@old" } };
        QrSnsMerger.Apply(card, [
            new QrCodeResult(" https://www.instagram.com/taro ", new BoundingBox(0, 0, 0.1, 0.1)),
            new QrCodeResult("https://line.me/R/ti/p/@taro", new BoundingBox(0, 0, 0.1, 0.1)),
            new QrCodeResult("https://x.com/taro2", new BoundingBox(0, 0, 0.1, 0.1)),
            new QrCodeResult("https://twitter.com/taro3", new BoundingBox(0, 0, 0.1, 0.1)),
            new QrCodeResult("https://example.com/instagram.com", new BoundingBox(0, 0, 0.1, 0.1)),
            new QrCodeResult("instagram.com/plain", new BoundingBox(0, 0, 0.1, 0.1)),
        ]);
        Assert.Equal(("https://www.instagram.com/taro", "https://line.me/R/ti/p/@taro", "https://x.com/taro2"),
            (card.Sns.Instagram, card.Sns.Line, card.Sns.Twitter));
        Assert.Equal([new SnsAccountCandidate(SnsKind.Twitter, "https://twitter.com/taro3")], card.Sns.Additional);
    }

    [Fact]
    public void AreasCoverAllPrefecturesAndTheirLegacyWords()
    {
        Assert.Equal(47, JapanGeography.Prefectures.Distinct().Count());
        Assert.Equal("九州", JapanGeography.RegionOf("鹿児島県"));
        Assert.Equal("沖縄", JapanGeography.RegionOf("沖縄県"));
        Assert.Null(JapanGeography.RegionOf(null));
        Assert.Equal(["四国", "徳島", "香川", "愛媛", "高知"], JapanGeography.LegacyTokensOf("四国"));
        Assert.Equal(["北海道"], JapanGeography.LegacyTokensOf("北海道"));
        Assert.Empty(JapanGeography.LegacyTokensOf("関西"));
    }

    [Fact]
    public void CardResultRoundTripsThroughTheMobileAnalysis()
    {
        var card = new BusinessCardExtractResult
        {
            LastName = "山田", Emails = ["a@b.jp"], IndustryCategory = "士業", Industry = "税理士",
            Box = new BoundingBox(0.1, 0.2, 0.3, 0.4), NotSamePerson = true, Sns = { Line = "@taro", Others = ["TikTok: @t"] },
        };
        var json = MobileAnalysisEnvelope.FromSidecar(null, null, null).WithCard(card).ToJson();
        var back = MobileAnalysisEnvelope.TryParse(json)!.Card!;
        Assert.Equal(("山田", "a@b.jp", "士業", "税理士", "税理士", card.Box, true, "@taro", "TikTok: @t"),
            (back.LastName, back.Emails.Single(), back.IndustryCategory, back.IndustryDetail, back.Industry,
             back.Box, back.NotSamePerson, back.Sns.Line, back.Sns.Others.Single()));
    }
}
