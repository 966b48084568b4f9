/*
 * The jobs that leave the PC, through the program's own clients against the stand-ins of stubs/
 * running as their own processes: a card photo drawn here is read by the web API host (tesseract)
 * and imported as a customer; mail goes out by SMTP and by the relay and lands in the mailbox
 * folder; two customers sync to radicale over CardDAV (a third sharing an address gets its own card)
 * and to the Google People stand-in's store (signed in from a token file placed as a browser sign-in
 * would leave it); a cancelled Google sync stops, and signing out completes although the revocation
 * request fails. Signing in again with a mistyped password keeps the account that worked.
 */
using System.Text.Json;
using AI_CRM.Core.Domain.Entities;
using AI_CRM.Core.Domain.Enums;
using AI_CRM.Core.Domain.Import;
using AI_CRM.Core.Interfaces;
using AI_CRM.Core.Services;
using AI_CRM.Tests.Services;
using Microsoft.Extensions.DependencyInjection;
using MimeKit;
using SkiaSharp;
using Xunit;

namespace AI_CRM.Tests.Stubs;

/// <summary>
/// Joins the xUnit collection of the other tests that use UserFolders, so xUnit runs them one after
/// another rather than in parallel.
/// </summary>
[Collection(nameof(UserFoldersCollection))]
public class StandInJobTests
{
    /// <summary>
    /// Saves each row as a customer in one scope. Each customer gets the same company and the row's
    /// address as its only, primary email. Returns the saved customers in row order.
    /// </summary>
    private static Task<List<Customer>> AddCustomersAsync(ServiceTestHost host, params (string Last, string First, string Email)[] rows)
        => host.InScopeAsync(async sp =>
        {
            var list = new List<Customer>();
            foreach (var (last, first, email) in rows)
                list.Add(await sp.GetRequiredService<ICustomerRepository>().AddAsync(new Customer
                {
                    LastName = last, FirstName = first, Company = "えにし商事", CreatedAt = DateTime.Now,
                    EmailAddresses = [new EmailAddress { Value = email, IsPrimary = true }],
                }));
            return list;
        });

    [Fact]
    public async Task A_card_photo_read_by_the_web_api_becomes_a_customer()
    {
        // folders is disposed when the test ends; UserFolders.Use points the user folders at this
        // test's temporary directory.
        using var folders = new UserFolders();
        var dir = Directory.CreateTempSubdirectory("aicrm-stub-").FullName;
        UserFolders.Use(dir);
        await using var host = await ServiceTestHost.StartAsync(dir: dir);
        await using var api = await StandIn.WebApiAsync(Path.Combine(dir, "mailbox"));
        // The card scan reaches the web API host through the aggregation_base_url setting.
        host.Get<ISecureSettingsService>().Set("aggregation_base_url", api.Url);
        // Each line is drawn in its own size, with the name largest at 64, below the company and
        // title.
        var photo = DrawCard(Path.Combine(dir, "card.jpg"), ("株式会社えにし商事", 40), ("営業部 部長", 36), ("山田 太郎", 64),
            ("〒160-0023 東京都新宿区西新宿1-2-3", 26), ("TEL 03-1234-5678", 26), ("taro.yamada@enishi-shoji.co.jp", 26));

        // The scan result is copied field by field into a draft; its email and phone lists are
        // joined with ", " as the import expects.
        var card = (await host.Get<ICardScanService>().AnalyzeBusinessCardForImportAsync(photo, "capture-1"))!;
        var id = await host.InScopeAsync(async sp => (await sp.GetRequiredService<CustomerCardImportService>().ImportAsync(new CardImportRequest
        {
            Customer = new CustomerDraft
            {
                LastName = card.LastName, FirstName = card.FirstName, LastNameKana = card.LastNameKana, FirstNameKana = card.FirstNameKana,
                Company = card.Company, Title = card.Title, Address = card.Address, Prefecture = card.Prefecture, City = card.City,
                Emails = string.Join(", ", card.Emails), Phones = string.Join(", ", card.Phones),
            },
            FrontImagePath = photo,
        })).CustomerId);

        var customer = (await host.InScopeAsync(sp => sp.GetRequiredService<ICustomerRepository>().GetByIdAsync(id)))!;
        // The drawn card carries no kana, yet the customer gets katakana readings, so the readings
        // come out of the scan and import.
        Assert.Equal(("山田", "太郎", "ヤマダ", "タロウ", "株式会社えにし商事", "営業部 部長"),
            (customer.LastName, customer.FirstName, customer.LastNameKana, customer.FirstNameKana, customer.Company, customer.Title));
        // Prefecture and city are split out of the single address line.
        Assert.Equal(("東京都", "新宿区"), (customer.Prefecture, customer.City));
        Assert.Equal("taro.yamada@enishi-shoji.co.jp", Assert.Single(customer.EmailAddresses).Value);
        Assert.Equal("03-1234-5678", Assert.Single(customer.PhoneNumbers).Value);
        Assert.Single(customer.BusinessCards);
        // One scan uses one unit of quota: 99 of 100 remain.
        Assert.Equal((99, 100), (host.Get<IScanQuotaState>().Remaining, host.Get<IScanQuotaState>().Limit));
    }

    [Fact]
    public async Task Mail_sent_by_smtp_and_by_the_relay_lands_in_the_mailbox_folder()
    {
        await using var host = await ServiceTestHost.StartAsync(seats: 1);
        var mailbox = Path.Combine(host.Dir, "mailbox");
        await using var api = await StandIn.WebApiAsync(mailbox);
        var settings = host.Get<ISecureSettingsService>();
        // SMTP credentials match those given to StandIn.WebApiAsync. send_interval_ms of 0 leaves
        // no pause between mails.
        foreach (var (key, value) in new[] { ("aggregation_base_url", api.Url), ("smtp_host", "127.0.0.1"), ("smtp_port", $"{api.SmtpPort}"),
            ("smtp_username", "u"), ("smtp_password", "p"), ("smtp_from_email", "me@example.jp"), ("send_interval_ms", "0") })
            settings.Set(key, value);
        var customers = await AddCustomersAsync(host, ("山田", "太郎", "yamada@example.jp"));

        // The same customer is mailed once per mode, so the mailbox should end with two .eml
        // files.
        foreach (var mode in new[] { "smtp", "relay" })
        {
            settings.Set("mail_send_mode", mode);
            // Only the subject and body templates matter here. {{姓}} becomes the last name and
            // {{氏名}} the full name with no space, as the asserts below show.
            var history = await host.InScopeAsync(sp => sp.GetRequiredService<IEmailSendService>().SendBulkIndividualAsync(
                customers, "{{姓}}様", "{{氏名}}様 こんにちは", false, [], null, null, new Progress<(int, int, string)>()));
            Assert.Equal(1, history.SuccessCount);
        }

        var mails = Directory.GetFiles(mailbox, "*.eml").Select(f => MimeMessage.Load(f)).ToList();
        // The sender tells the modes apart: smtp uses smtp_from_email, while the relay sends as
        // the host's --mail-from address.
        Assert.Equal(["me@example.jp", "relay@example.jp"], mails.Select(m => m.From.Mailboxes.Single().Address).Order());
        Assert.All(mails, m => Assert.Equal(("山田様", "yamada@example.jp"), (m.Subject, m.To.Mailboxes.Single().Address)));
        // StartsWith allows text that the sending path appends after the body.
        Assert.All(mails, m => Assert.StartsWith("山田太郎様 こんにちは", m.TextBody));
    }

    [Fact]
    public async Task Two_customers_sync_to_radicale_and_update_on_the_next_sync()
    {
        await using var host = await ServiceTestHost.StartAsync();
        var storage = Path.Combine(host.Dir, "radicale");
        await using var dav = await StandIn.RadicaleAsync(storage);
        // The CardDAV root URL points the program's client at the radicale process.
        host.Get<ISecureSettingsService>().Set("apple_carddav_root_url", dav.Url);
        await AddCustomersAsync(host, ("山田", "太郎", "yamada@example.jp"), ("佐藤", "花子", "sato@example.jp"));
        var apple = host.Get<IAppleContactsService>();
        var ct = TestContext.Current.CancellationToken;

        // A wrong password throws before any account is signed in.
        await Assert.ThrowsAsync<InvalidOperationException>(() => apple.AuthorizeAsync("taro@example.jp", "wrong", ct));
        await apple.AuthorizeAsync("taro@example.jp", "abcd-efgh-ijkl-mnop", ct);
        // A mistyped password on signing in again leaves the signed-in account working.
        await Assert.ThrowsAsync<InvalidOperationException>(() => apple.AuthorizeAsync("taro@example.jp", "wrong", ct));
        var customers = await host.InScopeAsync(sp => sp.GetRequiredService<ICustomerRepository>().GetAllForContactSyncAsync());
        // The same list is synced twice: the first pass adds both cards, the second updates both.
        var first = await apple.SyncCustomersAsync(customers, null, ct);
        var second = await apple.SyncCustomersAsync(customers, null, ct);

        Assert.Equal((2, 0, 0), (first.Added, first.Updated, first.Failed));
        Assert.Equal((0, 2, 0), (second.Added, second.Updated, second.Failed));
        // Files under paths containing .Radicale are skipped, so only the stored contact cards are
        // counted.
        var cards = Directory.GetFiles(storage, "*.vcf", SearchOption.AllDirectories).Where(f => !f.Contains(".Radicale")).Select(File.ReadAllText).ToList();
        Assert.Equal(2, cards.Count);
        Assert.Contains(cards, c => c.Contains("EMAIL;TYPE=INTERNET:sato@example.jp"));
        // A sync stores each customer's card href, built from its Id: customer 7 ends in
        // /contacts/aicrm-7@ai-crm.local.vcf.
        Assert.All(await host.InScopeAsync(sp => sp.GetRequiredService<ICustomerRepository>().GetAllForContactSyncAsync()),
            c => Assert.EndsWith($"/contacts/aicrm-{c.Id}@ai-crm.local.vcf", c.AppleContactHref));

        // A customer sharing 山田's address gets a card of their own instead of taking over his.
        await AddCustomersAsync(host, ("山田", "花子", "yamada@example.jp"));
        // The list is reread so the new customer is included: one card added, two updated.
        var third = await apple.SyncCustomersAsync(
            await host.InScopeAsync(sp => sp.GetRequiredService<ICustomerRepository>().GetAllForContactSyncAsync()), null, ct);
        Assert.Equal((1, 2, 0), (third.Added, third.Updated, third.Failed));
    }

    [Fact]
    public async Task Two_customers_sync_to_the_google_store_with_their_tag_group_and_update_on_the_next_sync()
    {
        using var folders = new UserFolders();
        var dir = Directory.CreateTempSubdirectory("aicrm-stub-").FullName;
        UserFolders.Use(dir);   // the token folder and the stand-in's default store lie under <dir>/config/AI-CRM
        await using var host = await ServiceTestHost.StartAsync(dir: dir);
        // The token goes under the file name the Google.Apis file data store uses for a
        // TokenResponse kept under the key "user". TryRestoreAuthAsync can then pick it up without
        // a browser.
        var tokens = Directory.CreateDirectory(Path.Combine(AppDataPath.GetDir(), "google-token")).FullName;
        File.WriteAllText(Path.Combine(tokens, "Google.Apis.Auth.OAuth2.Responses.TokenResponse-user"), """
            {"access_token":"local-try","token_type":"Bearer","expires_in":3599,"refresh_token":"local-try","scope":"https://www.googleapis.com/auth/contacts https://www.googleapis.com/auth/userinfo.profile https://www.googleapis.com/auth/userinfo.email","IssuedUtc":"2025-01-01T00:00:00Z"}
            """);
        var settings = host.Get<ISecureSettingsService>();
        // TryRestoreAuthAsync is given these stored client values below.
        settings.Set("google_client_id", "local-try.apps.googleusercontent.com");
        settings.Set("google_client_secret", "local-try");
        var customers = await AddCustomersAsync(host, ("山田", "太郎", "yamada@example.jp"), ("佐藤", "花子", "sato@example.jp"));
        // Only the first customer is tagged VIP, so the synced group should have one member.
        await host.InScopeAsync(async sp => { var vip = await sp.GetRequiredService<ITagRepository>().GetOrCreateAsync("VIP", TagCategory.General);
            await sp.GetRequiredService<ICustomerRepository>().BulkAddTagAsync([customers[0].Id], vip.Id); return vip; });
        var google = host.Get<IGoogleContactsService>();
        var ct = TestContext.Current.CancellationToken;

        // True means the placed token was accepted as a signed-in session.
        Assert.True(await google.TryRestoreAuthAsync(settings.Get("google_client_id")!, settings.Get("google_client_secret")!));
        var first = await google.SyncCustomersAsync(await host.InScopeAsync(sp => sp.GetRequiredService<ICustomerRepository>().GetAllForContactSyncAsync()), null, ct);
        var second = await google.SyncCustomersAsync(await host.InScopeAsync(sp => sp.GetRequiredService<ICustomerRepository>().GetAllForContactSyncAsync()), null, ct);

        Assert.Equal((2, 0, 0, 0), (first.Added, first.Updated, first.Failed, first.Errors.Count));
        Assert.Equal((0, 2, 0, 0), (second.Added, second.Updated, second.Failed, second.Errors.Count));
        // store.json under AppDataPath/google-people is where the web API host keeps its people
        // and contact groups.
        var store = JsonDocument.Parse(File.ReadAllText(Path.Combine(AppDataPath.GetDir(), "google-people", "store.json"))).RootElement;
        var people = store.GetProperty("people").EnumerateArray().ToDictionary(p => p.GetProperty("resourceName").GetString()!);
        var linked = await host.InScopeAsync(sp => sp.GetRequiredService<ICustomerRepository>().GetAllForContactSyncAsync());
        Assert.Equal(2, people.Count);
        // Each linked customer's GoogleResourceName finds its person in the store; together their
        // first emails are exactly the two customers' addresses.
        Assert.Equal(["sato@example.jp", "yamada@example.jp"], linked.Select(c => people[c.GoogleResourceName!].GetProperty("emailAddresses")[0].GetProperty("value").GetString()).Order());
        // The one tag yields exactly one contact group.
        var group = Assert.Single(store.GetProperty("contactGroups").EnumerateArray());
        Assert.Equal(("VIP", 1), (group.GetProperty("name").GetString(), group.GetProperty("memberCount").GetInt32()));
        var yamada = people[linked.Single(c => c.LastName == "山田").GoogleResourceName!];
        // The tagged customer's only membership points at that group's resource name.
        Assert.Equal(group.GetProperty("resourceName").GetString(),
            Assert.Single(yamada.GetProperty("memberships").EnumerateArray()).GetProperty("contactGroupMembership").GetProperty("contactGroupResourceName").GetString());

        // Cancelled once the first customer has started: the sync ends instead of counting failures.
        using var cancel = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // The linked source cancels on the first progress report as well as with the test's token;
        // the sync must then throw rather than finish.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => google.SyncCustomersAsync(linked, new CancelOnReport(cancel), cancel.Token));
        // Signing out completes here even though the revocation request can't succeed for this token.
        google.Revoke();
        // Revoke removes the token folder, so a later start cannot restore this sign-in.
        Assert.False(Directory.Exists(tokens));
    }

    private sealed class CancelOnReport(CancellationTokenSource cancel) : IProgress<(int done, int total)>
    {
        /// <summary>
        /// Every report cancels; the first, given once a customer has started, is the one that
        /// matters.
        /// </summary>
        public void Report((int done, int total) value) => cancel.Cancel();
    }

    /// <summary>Draws a white card with one line of text per (text, size) in Noto Sans CJK JP and saves it as JPEG.</summary>
    private static string DrawCard(string path, params (string Text, float Size)[] lines)
    {
        using var bitmap = new SKBitmap(1000, 600);
        using var canvas = new SKCanvas(bitmap);
        canvas.Clear(SKColors.White);
        using var typeface = SKTypeface.FromFamilyName("Noto Sans CJK JP");
        using var paint = new SKPaint { Color = SKColors.Black, IsAntialias = true };
        // Baselines start at 30 and move down 1.7 times each line's size. The first line at 40
        // lands at 98, and the next at 36 lands at 159.2.
        var y = 30f;
        foreach (var (text, size) in lines)
        {
            using var font = new SKFont(typeface, size);
            y += size * 1.7f;
            canvas.DrawText(text, 60, y, SKTextAlign.Left, font, paint);
        }
        // JPEG at quality 95 keeps the text sharp enough for the card to be read.
        using var data = bitmap.Encode(SKEncodedImageFormat.Jpeg, 95);
        File.WriteAllBytes(path, data.ToArray());
        return path;
    }
}
