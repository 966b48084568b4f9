/*
 * Sends individual mail to many customers. Each mail is personalised first (footer from the mail
 * settings, then placeholders, as the preview shows it), put into the mail queue and recorded
 * under one send history; then the queue items are sent one by one with send_interval_ms between
 * them until max_send_per_day is reached for the (UTC) day. What is left stays queued and
 * SendQueuedAsync sends it on a later start, adding the results to the same history. Every mail
 * goes through the queue, so the queue's count of today's sent items is the daily count.
 * mail_send_mode picks the way out: "smtp" (and any unknown value) through the smtp_* settings,
 * "relay" through the aggregation server (no attachments), "auto" through the relay when it is
 * configured and SMTP otherwise.
 */
using AI_CRM.Core.Domain.Entities;
using AI_CRM.Core.Domain.Enums;
using AI_CRM.Core.Interfaces;
using AI_CRM.Core.Services;
using MailKit.Net.Smtp;
using MimeKit;

namespace AI_CRM.Services;

/// <summary>
/// 個別メールの一括送信（差し込み・フッター・送信間隔・1 日の上限と持ち越し・送信履歴）。
/// </summary>
public sealed class EmailSendService : IEmailSendService
{
    private readonly PlaceholderResolverService _placeholderResolver;
    private readonly ISecureSettingsService _settings;
    private readonly IMailRelayClient _mailRelayClient;
    private readonly IEmailQueueRepository _emailQueueRepository;
    private readonly IMessageTemplateRepository _messageTemplateRepository;

    public EmailSendService(
        PlaceholderResolverService placeholderResolver,
        ISecureSettingsService settings,
        IMailRelayClient mailRelayClient,
        IEmailQueueRepository emailQueueRepository,
        IMessageTemplateRepository messageTemplateRepository)
    {
        _placeholderResolver = placeholderResolver;
        _settings = settings;
        _mailRelayClient = mailRelayClient;
        _emailQueueRepository = emailQueueRepository;
        _messageTemplateRepository = messageTemplateRepository;
    }

    /// <summary>
    /// 配信停止のお客様は宛先から外す（TotalCount にも数えない）。上限で送れなかった分は
    /// 成功にも失敗にも数えず、キューに残す。
    /// </summary>
    public async Task<MessageSendHistory> SendBulkIndividualAsync(
        List<Customer> customers,
        string subject,
        string body,
        bool isHtml,
        List<string> attachmentPaths,
        MessageTemplate? sourceTemplate,
        Event? eventContext,
        IProgress<(int Current, int Total, string Name)> progress)
    {
        var targets = customers.Where(c => !c.IsOptedOut).ToList();
        var history = await _messageTemplateRepository.AddSendHistoryAsync(new MessageSendHistory
        {
            TemplateName = sourceTemplate?.Name ?? string.Empty,
            Subject = subject,
            Body = body,
            TotalCount = targets.Count,
        });

        var bodyWithFooter = EmailFooterComposer.Append(body, isHtml, EmailFooterSettings.Load(_settings));
        var items = targets.Select(c => new EmailQueueItem
        {
            MessageSendHistoryId = history.Id,
            CustomerId = c.Id,
            RecipientName = c.Name,
            RecipientEmail = (c.EmailAddresses.FirstOrDefault(e => e.IsPrimary) ?? c.EmailAddresses.FirstOrDefault())?.Value ?? string.Empty,
            Subject = _placeholderResolver.Resolve(subject, c, eventContext),
            Body = _placeholderResolver.Resolve(bodyWithFooter, c, eventContext),
            IsHtml = isHtml,
            AttachmentPaths = attachmentPaths.Count > 0 ? string.Join("\n", attachmentPaths) : null,
        }).ToList();
        await _emailQueueRepository.AddRangeAsync(items);

        await SendItemsAsync(items, new Dictionary<int, MessageSendHistory?> { [history.Id] = history }, progress, CancellationToken.None);
        return history;
    }

    /// <summary>
    /// 送信待ち（前回の送信中に止まったものを含む）を、今日の上限の範囲で送る。送れた件数を返す。
    /// </summary>
    public async Task<int> SendQueuedAsync(CancellationToken ct)
    {
        var items = await _emailQueueRepository.GetUnprocessedAsync();
        return items.Count == 0 ? 0 : await SendItemsAsync(items, new Dictionary<int, MessageSendHistory?>(), null, ct);
    }

    private async Task<int> SendItemsAsync(
        IReadOnlyList<EmailQueueItem> items,
        Dictionary<int, MessageSendHistory?> histories,
        IProgress<(int Current, int Total, string Name)>? progress,
        CancellationToken ct)
    {
        var room = IntSetting("max_send_per_day", 500)
                   - await _emailQueueRepository.CountSentOnDateAsync(DateOnly.FromDateTime(DateTime.UtcNow));
        var interval = Math.Max(0, IntSetting("send_interval_ms", 1000));
        var mode = _settings.Get("mail_send_mode");
        var useRelay = mode == "relay" || (mode == "auto" && await _mailRelayClient.IsConfiguredAsync(ct));
        var host = _settings.Get("smtp_host") ?? string.Empty;

        SmtpClient? smtp = null;
        string? error = null;
        var sent = 0;
        try
        {
            // Failures do not use up the day's allowance; only sent mail counts.
            for (var i = 0; i < items.Count && sent < room; i++)
            {
                var item = items[i];
                // The interval paces what reaches the server; after a failure the next one goes at once.
                if (i > 0 && error is null) await Task.Delay(interval, ct);
                progress?.Report((i + 1, items.Count, item.RecipientName));
                await _emailQueueRepository.MarkSendingAsync(item.Id);

                try
                {
                    var to = MailboxAddress.Parse(item.RecipientEmail);
                    if (useRelay)
                    {
                        var result = await _mailRelayClient.SendAsync(to.Address, item.Subject,
                            item.IsHtml ? item.Body : null, item.IsHtml ? null : item.Body, ct);
                        error = result.Success ? null : $"中継サーバー（Amazon SES）での送信に失敗しました。（{result.ErrorCode}）";
                    }
                    else
                    {
                        to.Name = item.RecipientName;
                        using var message = BuildMessage(item, to);
                        smtp ??= await SmtpConnection.OpenAsync(host, IntSetting("smtp_port", 587),
                            _settings.Get("smtp_username") ?? string.Empty, _settings.Get("smtp_password") ?? string.Empty,
                            SmtpConnection.SendTimeoutMs, ct);
                        await smtp.SendAsync(message, ct);
                        error = null;
                    }
                }
                catch (Exception ex) when (!ct.IsCancellationRequested)
                {
                    error = ex is FileNotFoundException or DirectoryNotFoundException
                        ? "添付ファイルが見つかりませんでした。ファイルが移動・削除されていないかご確認ください。"
                        : SmtpErrorDescriber.Describe(ex, host);
                    // The next mail opens a fresh connection.
                    smtp?.Dispose();
                    smtp = null;
                }

                if (error is null)
                {
                    await _emailQueueRepository.MarkSentAsync(item.Id);
                    sent++;
                }
                else
                {
                    await _emailQueueRepository.MarkFailedAsync(item.Id, error, EmailQueueStatus.Failed);
                }
                await RecordAsync(item, error, histories);
            }
        }
        finally
        {
            // Every result is recorded by now; a failed QUIT must not turn the run into an error.
            if (smtp is { IsConnected: true })
                try { await smtp.DisconnectAsync(true, CancellationToken.None); } catch (Exception) { }
            smtp?.Dispose();
        }
        return sent;
    }

    private MimeMessage BuildMessage(EmailQueueItem item, MailboxAddress to)
    {
        // 差出人アドレスが未入力ならログイン名を差出人にする（テスト送信と同じ）
        var fromEmail = _settings.Get("smtp_from_email");
        var from = string.IsNullOrWhiteSpace(fromEmail) ? _settings.Get("smtp_username") ?? string.Empty : fromEmail.Trim();
        var fromName = _settings.Get("smtp_from_name");
        var message = new MimeMessage { Subject = item.Subject };
        message.From.Add(new MailboxAddress(string.IsNullOrWhiteSpace(fromName) ? from : fromName, from));
        message.To.Add(to);
        var unsubscribeUrl = _settings.Get("list_unsubscribe_url");
        if (!string.IsNullOrWhiteSpace(unsubscribeUrl))
            message.Headers.Add("List-Unsubscribe", $"<{unsubscribeUrl.Trim()}>");

        var builder = new BodyBuilder();
        if (item.IsHtml) builder.HtmlBody = item.Body;
        else builder.TextBody = item.Body;
        foreach (var path in (item.AttachmentPaths ?? string.Empty).Split('\n', StringSplitOptions.RemoveEmptyEntries))
            builder.Attachments.Add(path);
        message.Body = builder.ToMessageBody();
        return message;
    }

    /// <summary>宛先ごとの結果を、その送信の履歴に書き足す。</summary>
    private async Task RecordAsync(EmailQueueItem item, string? error, Dictionary<int, MessageSendHistory?> histories)
    {
        if (item.MessageSendHistoryId is not int historyId) return;
        if (!histories.TryGetValue(historyId, out var history))
            histories[historyId] = history = await _messageTemplateRepository.GetSendHistoryByIdAsync(historyId);
        if (history is null) return;

        history.Details.Add(new MessageSendDetail
        {
            CustomerId = item.CustomerId,
            RecipientName = item.RecipientName,
            RecipientEmail = item.RecipientEmail,
            Status = error is null ? DeliveryStatus.Sent : DeliveryStatus.Failed,
            ErrorMessage = error,
            SentAt = DateTime.UtcNow,
        });
        if (error is null) history.SuccessCount++;
        else history.FailureCount++;
        await _messageTemplateRepository.UpdateSendHistoryAsync(history);
    }

    private int IntSetting(string key, int fallback)
        => int.TryParse(_settings.Get(key), out var value) ? value : fallback;
}
