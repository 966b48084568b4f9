/*
 * Mail sending as the program wires it: individual mail through SMTP to a server running in the
 * test (placeholders, footer, stored template attachment, List-Unsubscribe, opted-out customers
 * left out, a customer without address recorded as failed), the daily limit leaving the rest queued until the
 * start-up sends them, and auto mode going through the relay when the server says it is configured.
 */
using System.Net;
using System.Text.Json;
using AI_CRM.Core.Domain.Entities;
using AI_CRM.Core.Domain.Enums;
using AI_CRM.Core.Interfaces;
using AI_CRM.Core.Services;
using Microsoft.Extensions.DependencyInjection;
using MimeKit;
using AI_CRM.Tests.Presentation;
using Xunit;

namespace AI_CRM.Tests.Services;

[Collection(nameof(UserFoldersCollection))]
public class MailSendTests
{
    /// <summary>
    /// A Progress with no handler, so every report is discarded.
    /// </summary>
    private static readonly IProgress<(int, int, string)> NoProgress = new Progress<(int, int, string)>();

    /// <summary>
    /// Adds each row in one scope and returns the saved customers in input order. A null email
    /// gives a customer with no addresses.
    /// </summary>
    private static async Task<List<Customer>> AddCustomersAsync(ServiceTestHost host, params (string Last, string? Email, bool OptedOut)[] rows)
        => await host.InScopeAsync(async sp =>
        {
            var repo = sp.GetRequiredService<ICustomerRepository>();
            var list = new List<Customer>();
            foreach (var (last, email, optedOut) in rows)
                list.Add(await repo.AddAsync(new Customer
                {
                    LastName = last, FirstName = "太郎", Company = "えにし商事", IsOptedOut = optedOut,
                    EmailAddresses = email is null ? [] : [new EmailAddress { Value = email, IsPrimary = true }],
                }));
            return list;
        });

    /// <summary>
    /// An interval of 0 removes the wait between sends. The default limit of 500 keeps the daily
    /// cap out of play.
    /// </summary>
    private static void UseSmtp(ISecureSettingsService settings, MailSink sink, int maxPerDay = 500)
    {
        settings.Set("smtp_host", "127.0.0.1");
        settings.Set("smtp_port", sink.Port.ToString());
        settings.Set("smtp_from_email", "me@example.jp");
        settings.Set("smtp_from_name", "差出 人");
        settings.Set("send_interval_ms", "0");
        settings.Set("max_send_per_day", maxPerDay.ToString());
    }

    [Fact]
    public async Task Individual_mail_goes_out_by_smtp_personalised_with_footer_and_attachment()
    {
        using var folders = new UserFolders();
        await using var host = await ServiceTestHost.StartAsync();
        // The user folders point at the host directory before attachments are stored, so stored
        // copies land in the test's folder.
        UserFolders.Use(host.Dir);
        await using var sink = await MailSink.StartAsync();
        var settings = host.Get<ISecureSettingsService>();
        UseSmtp(settings, sink);
        settings.Set("mail_signature", "えにし 署名");
        settings.Set("list_unsubscribe_url", "https://example.jp/stop");
        // Three cases: a deliverable customer, an opted-out one, and one with no address.
        var customers = await AddCustomersAsync(host, ("山田", "yamada@example.jp", false), ("配信", "stop@example.jp", true), ("宛先", null, false));
        var source = Path.Combine(host.Dir, "案内.pdf");
        File.WriteAllText(source, "PDF");

        var history = await host.InScopeAsync(async sp =>
        {
            var attachments = sp.GetRequiredService<IAttachmentService>();
            var (stored, size) = await attachments.StoreAttachmentAsync(source);
            // Size 3 is the byte count of the text "PDF".
            Assert.Equal(3, size);
            var result = await sp.GetRequiredService<IEmailSendService>().SendBulkIndividualAsync(
                customers, "{{氏名}}様へのご案内", "{{会社名}} {{姓}}様\nよろしくお願いします。", false, [stored], null, null, NoProgress);
            attachments.DeleteAttachment(stored);
            // Deleting the stored attachment also removes the directory that held it.
            Assert.False(Directory.Exists(Path.GetDirectoryName(stored)));
            return result;
        });

        // Of 3 customers, the opted-out one is left out, giving a total of 2. One is sent and the
        // one without an address fails.
        Assert.Equal((2, 1, 1), (history.TotalCount, history.SuccessCount, history.FailureCount));
        Assert.Equal("メールアドレスの形式が正しくありません。", history.Details.Single(d => d.Status == DeliveryStatus.Failed).ErrorMessage);
        var mail = Assert.Single(sink.Messages);
        // {{氏名}} here gives last and first name with no space, unlike the CSV export.
        Assert.Equal("山田太郎様へのご案内", mail.Subject);
        Assert.Equal("yamada@example.jp", mail.To.Mailboxes.Single().Address);
        Assert.Equal("差出 人", mail.From.Mailboxes.Single().Name);
        // Body, blank line, signature, blank line, then the opt-out note. CRLF is normalised
        // before comparing.
        Assert.StartsWith("えにし商事 山田様\nよろしくお願いします。\n\nえにし 署名\n\n" + EmailFooterComposer.OptOutNote, mail.TextBody.Replace("\r\n", "\n"));
        Assert.Equal("案内.pdf", Assert.Single(mail.Attachments).ContentDisposition.FileName);
        Assert.Equal("<https://example.jp/stop>", mail.Headers["List-Unsubscribe"]);
    }

    [Fact]
    public async Task Over_the_daily_limit_the_rest_is_queued_and_sent_by_the_next_start()
    {
        await using var host = await ServiceTestHost.StartAsync();
        await using var sink = await MailSink.StartAsync();
        var settings = host.Get<ISecureSettingsService>();
        UseSmtp(settings, sink, maxPerDay: 1);
        var customers = await AddCustomersAsync(host, ("一", "a@example.jp", false), ("二", "b@example.jp", false), ("三", "c@example.jp", false));

        var history = await host.InScopeAsync(sp => sp.GetRequiredService<IEmailSendService>().SendBulkIndividualAsync(
            customers, "件名", "本文", false, [], null, null, NoProgress));
        // 3 in total: 1 sent, and the 2 over the limit are queued, counting as neither success nor
        // failure.
        Assert.Equal((3, 1, 0), (history.TotalCount, history.SuccessCount, history.FailureCount));
        // Today's single send has used the limit, so the queue sends nothing.
        Assert.Equal(0, await host.InScopeAsync(sp => sp.GetRequiredService<IStartupMaintenanceService>().SendQueuedEmailsAsync(default)));

        // With the limit at 3 and 1 already sent today, 2 remain, which empties the queue.
        settings.Set("max_send_per_day", "3");
        Assert.Equal(2, await host.InScopeAsync(sp => sp.GetRequiredService<IStartupMaintenanceService>().SendQueuedEmailsAsync(default)));
        var stored = await host.InScopeAsync(sp => sp.GetRequiredService<IMessageTemplateRepository>().GetSendHistoryByIdAsync(history.Id));
        // The stored history now counts the queued sends as successes: 3 succeeded, 0 failed.
        Assert.Equal((3, 0), (stored!.SuccessCount, stored.FailureCount));
        // Sorted, so the check does not depend on the order the queue sent them.
        Assert.Equal(["a@example.jp", "b@example.jp", "c@example.jp"], sink.Messages.Select(m => m.To.Mailboxes.Single().Address).Order());
        Assert.Empty(await host.InScopeAsync(sp => sp.GetRequiredService<IEmailQueueRepository>().GetUnprocessedAsync()));
    }

    [Fact]
    public async Task Auto_mode_sends_through_the_relay_when_it_is_configured()
    {
        var relay = new RelayHandler();
        // The relay answers through this handler, so no SMTP sink is needed.
        await using var host = await ServiceTestHost.StartAsync(seats: 1, api: relay);
        var settings = host.Get<ISecureSettingsService>();
        settings.Set("aggregation_base_url", "http://relay.test");
        settings.Set("mail_send_mode", "auto");
        settings.Set("send_interval_ms", "0");
        var customers = await AddCustomersAsync(host, ("山田", "yamada@example.jp", false));

        var history = await host.InScopeAsync(sp => sp.GetRequiredService<IEmailSendService>().SendBulkIndividualAsync(
            customers, "{{姓}}様", "<p>{{氏名}}様</p>", true, [], null, null, NoProgress));

        Assert.Equal(1, history.SuccessCount);
        var sent = Assert.Single(relay.Sent);
        Assert.Equal("yamada@example.jp", sent.GetProperty("to").GetString());
        Assert.Equal("山田様", sent.GetProperty("subject").GetString());
        Assert.StartsWith("<p>山田太郎様</p>", sent.GetProperty("html").GetString());
    }

    /// <summary>The relay endpoints: status says configured, send answers with a message id.</summary>
    private sealed class RelayHandler : HttpMessageHandler
    {
        public List<JsonElement> Sent { get; } = [];

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            // Every relay request, status included, must carry a Bearer token.
            Assert.StartsWith("Bearer ", request.Headers.Authorization!.ToString());
            if (request.RequestUri!.AbsolutePath == "/v1/mail/send")
                Sent.Add(JsonDocument.Parse(await request.Content!.ReadAsStringAsync(ct)).RootElement.Clone());
            // The status path reports configured, and any other path answers with a message id.
            var json = request.RequestUri.AbsolutePath == "/v1/mail/status" ? """{"configured":true}""" : """{"messageId":"m1"}""";
            return new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(json) };
        }
    }
}
