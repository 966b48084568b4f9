/*
 * The mailbox folder of the stand-in: the mail relay (/v1/mail/send) and the SMTP server
 * (NuGet SmtpServer, AUTH with the user and password from the command line) store each accepted
 * message there as an .eml file. Suppressed addresses are read from suppressions.txt in the same
 * folder ("address [reason]" per line); the relay refuses to send to them.
 */
using System.Buffers;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using MimeKit;
using SmtpServer;
using SmtpServer.Authentication;
using SmtpServer.Protocol;
using SmtpServer.Storage;

namespace AI_CRM.Stubs.WebApi;

/// <summary>/v1/mail/send の本文。</summary>
public sealed record RelayMail(string? To, string? Subject, string? Html, string? Text);

public sealed class Mailbox(string folder, string? from) : MessageStore
{
    public string Folder { get; } = Directory.CreateDirectory(folder).FullName;

    /// <summary>中継の差出人。指定が無ければ中継は未設定（configured=false）。</summary>
    public string? From { get; } = from;

    /// <summary>suppressions.txt の各行を、メールアドレスの SHA-256（小文字化後）と伏せ字で返す。</summary>
    public IEnumerable<object> Suppressions() => ReadSuppressions().Select(s => new
    {
        emailHash = Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(s.Address))),
        emailMasked = s.Address[..1] + "***" + s.Address[s.Address.IndexOf('@')..],
        reason = s.Reason,
    });

    private IEnumerable<(string Address, string Reason)> ReadSuppressions()
    {
        var path = Path.Combine(Folder, "suppressions.txt");
        if (!File.Exists(path)) yield break;
        foreach (var line in File.ReadAllLines(path))
        {
            var parts = line.Split(' ', 2, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            if (parts.Length > 0 && parts[0].Contains('@'))
                yield return (parts[0].ToLowerInvariant(), parts.Length > 1 ? parts[1] : "bounce");
        }
    }

    /// <summary>中継で 1 通送る（.eml として保存）。戻り値は (メッセージ ID, エラーコード)。</summary>
    public (string? Id, string? Error) Relay(RelayMail mail)
    {
        if (From is null) return (null, "relay_not_configured");
        if (!MailboxAddress.TryParse(mail.To ?? "", out var to) || !to.Address.Contains('@')) return (null, "invalid_recipient");
        if (ReadSuppressions().Any(s => s.Address == to.Address.ToLowerInvariant())) return (null, "suppressed");
        if (string.IsNullOrEmpty(mail.Html) && string.IsNullOrEmpty(mail.Text)) return (null, "empty_body");

        var message = new MimeMessage { Subject = mail.Subject ?? "" };
        message.From.Add(MailboxAddress.Parse(From));
        message.To.Add(to);
        message.MessageId = MimeKit.Utils.MimeUtils.GenerateMessageId();
        message.Body = new BodyBuilder { HtmlBody = mail.Html, TextBody = mail.Text }.ToMessageBody();
        message.WriteTo(NewFile());
        return (message.MessageId, null);
    }

    /// <summary>SMTP で受け取ったメッセージをそのまま保存する。</summary>
    public override async Task<SmtpResponse> SaveAsync(ISessionContext context, IMessageTransaction transaction,
        ReadOnlySequence<byte> buffer, CancellationToken cancellationToken)
    {
        await File.WriteAllBytesAsync(NewFile(), buffer.ToArray(), cancellationToken);
        return SmtpResponse.Ok;
    }

    private string NewFile() => Path.Combine(Folder, $"{DateTime.UtcNow:yyyyMMdd-HHmmss-fff}-{Guid.NewGuid():N}.eml");

    /// <summary>SMTP サーバーを動かす。user を指定したときは、その利用者とパスワードでの AUTH を必須にする。</summary>
    public Task RunSmtpAsync(int port, string? user, string? password, CancellationToken ct)
    {
        var options = new SmtpServerOptionsBuilder().ServerName("localhost")
            .Endpoint(b => b.Endpoint(new IPEndPoint(IPAddress.Loopback, port))
                .AllowUnsecureAuthentication(true).AuthenticationRequired(user is not null))
            .Build();
        var services = new SmtpServer.ComponentModel.ServiceProvider();
        services.Add(this);
        if (user is not null)
            services.Add(new DelegatingUserAuthenticator((u, p) => u == user && p == (password ?? "")));
        return new SmtpServer.SmtpServer(options, services).StartAsync(ct);
    }
}
