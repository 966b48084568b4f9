/*
 * Maps an exception from connecting, logging in or sending to a single Japanese sentence for the
 * settings screen. Describe checks in a fixed order: missing configuration first, then login
 * rejection via IsAuthenticationFailure, then the exception type. Socket errors and SMTP command
 * replies are refined by helper methods. The optional host selects provider-specific login advice
 * and fills the host-not-found message. Most messages end with Detail, the server's own text in
 * parentheses, when there is any.
 */
using System.IO;
using System.Net.Sockets;
using MailKit;
using MailKit.Net.Smtp;
using MailKit.Security;
using MimeKit;

namespace AI_CRM.Services;

/// <summary>
/// Turns what the mail stack actually said into one plain sentence. The red ✗
/// message in settings is the user's only way to work out whether the account
/// is wrong, the server refused the message, or the network is unreachable —
/// so it must never fall back to the raw exception name.
/// </summary>
public static class SmtpErrorDescriber
{
    public const string NotConfiguredMessage =
        "メール送信の設定がまだ済んでいません。「設定」の「メール送信」で、メールアドレスとパスワードを入れて「自動で設定する」を押してください。";

    private const string ConnectFailedMessage =
        "送信サーバーにつながりませんでした。ポート番号（通常は 587、つながらなければ 465）をご確認ください。会社のネットワークやウイルス対策ソフトが送信を止めていることもあります。";

    public static string Describe(Exception ex, string? host = null)
    {
        switch (ex)
        {
            // Checked first, so the not-configured case never gets a server detail appended.
            case SmtpNotConfiguredException:
                return NotConfiguredMessage;

            default:
                // Login rejection is tested before the type switch because an
                // SmtpProtocolException or ServiceNotConnectedException carrying a login reply
                // would otherwise get the dropped-connection message.
                if (IsAuthenticationFailure(ex))
                {
                    return DescribeAuthentication(ex, host);
                }

                switch (ex)
                {
                    case SmtpCommandException cmd:
                        return DescribeCommand(cmd);

                    case SslHandshakeException:
                        return "送信サーバーとの暗号化した接続に失敗しました。SMTPホストは、メールの提供会社が案内している名前をそのままお使いください。ポート番号（587 または 465）もご確認ください。" + Detail(ex);

                    case SocketException sock:
                        return DescribeSocket(sock, host);

                    // Must stay above the plain IOException case so a wrapped name-resolution
                    // failure still gets the host-not-found text.
                    case IOException io when io.InnerException is SocketException inner:
                        return DescribeSocket(inner, host);

                    case IOException:
                    case TimeoutException:
                    // Cancellation gets the same connect-failure text as a timeout.
                    case OperationCanceledException:
                        return ConnectFailedMessage;

                    case SmtpProtocolException:
                    case ServiceNotConnectedException:
                        // The connection dropped partway through a command.
                        return "送信サーバーとの通信が途中で切れました。時間をおいて、もう一度お試しください。" + Detail(ex);

                    case ParseException:
                        return "メールアドレスの形式が正しくありません。";

                    default:
                        return "送信に失敗しました。" + Detail(ex);
                }
        }
    }

    /// <summary>
    /// True for a rejected login, including a 535/534 reply that surfaced as a
    /// protocol error or a dropped connection. This is the one error the user
    /// can only fix by going back to the account settings.
    /// </summary>
    public static bool IsAuthenticationFailure(Exception ex)
        => ex is AuthenticationException
           || (ex is SmtpProtocolException or ServiceNotConnectedException && LooksLikeAuthRejection(ex.Message));

    /// <summary>
    /// A plain substring search over the whole message, so these digits appearing anywhere count as
    /// a match.
    /// </summary>
    private static bool LooksLikeAuthRejection(string message)
        => message.Contains("535") || message.Contains("5.7.8") || message.Contains("534") || message.Contains("5.7.9");

    private static string DescribeAuthentication(Exception ex, string? host)
    {
        // A null host matches none of the provider checks and falls through to the generic login
        // message.
        var safeHost = host ?? string.Empty;

        if (IsGoogle(safeHost))
        {
            return "Google にログインできませんでした。Gmail で送るには、普段のパスワードではなく「アプリ パスワード」（16文字）が必要です。設定画面の「Gmailの『アプリ パスワード』の取得方法」に沿って発行し、パスワード欄に入れてください。" + Detail(ex);
        }

        // The Microsoft advice can also be chosen from the error text alone, so a custom host name
        // still gets it when the reply mentions SmtpClientAuthentication or 5.7.139.
        if (IsMicrosoft(safeHost)
            || ex.Message.Contains("SmtpClientAuthentication", StringComparison.OrdinalIgnoreCase)
            || ex.Message.Contains("5.7.139"))
        {
            return "Microsoft（Outlook / Microsoft 365）の送信サーバーにログインできませんでした。会社のメールの場合、管理者が「SMTP 認証」を許可していないと送れません。管理者にご確認いただくか、別のメールアドレスをお使いください。" + Detail(ex);
        }

        if (safeHost.EndsWith("yahoo.co.jp", StringComparison.OrdinalIgnoreCase))
        {
            return "Yahoo!メールにログインできませんでした。Yahoo!メールの設定で「Yahoo! JAPAN公式サービス以外からのアクセスも有効にする」をオンにしてから、もう一度お試しください。" + Detail(ex);
        }

        if (safeHost.EndsWith("mail.me.com", StringComparison.OrdinalIgnoreCase))
        {
            return "iCloud メールにログインできませんでした。Apple アカウントのページで「App 用パスワード」を発行し、パスワード欄に入れてください。" + Detail(ex);
        }

        return "送信サーバーにログインできませんでした。ユーザー名（通常はメールアドレス）とパスワードをご確認ください。パスワードは、メールの契約時に届いた「メールアカウント設定のお知らせ」などに書かれています。" + Detail(ex);
    }

    private static string DescribeCommand(SmtpCommandException cmd)
    {
        // Mailbox can be null, in which case the parentheses in the message are left empty.
        var address = cmd.Mailbox?.Address;
        // The limit check runs before the error code, so any rejection mentioning limit, quota or
        // too many gets the limit message whatever its code.
        if (LooksLikeSendingLimit(cmd.Message))
        {
            return "送信サーバーの送信数の上限に達したため、送れませんでした。時間をおいて（翌日以降に）もう一度お試しください。" + Detail(cmd);
        }

        return cmd.ErrorCode switch
        {
            SmtpErrorCode.SenderNotAccepted =>
                "送信元メールアドレス（" + address + "）からの送信を、送信サーバーが許可しませんでした。送信元メールアドレスは、ログインに使うメールアドレスと同じにしてください。" + Detail(cmd),
            SmtpErrorCode.RecipientNotAccepted =>
                "宛先（" + address + "）を送信サーバーが受け付けませんでした。メールアドレスに誤りがないかご確認ください。" + Detail(cmd),
            SmtpErrorCode.MessageNotAccepted =>
                "送信サーバーがこのメールを受け付けませんでした。添付ファイルが大きすぎるか、短い時間に送りすぎている可能性があります。" + Detail(cmd),
            _ =>
                "送信サーバーがエラーを返しました。" + Detail(cmd),
        };
    }

    /// <summary>
    /// A host that doesn't resolve is a typo in the server name, which is
    /// different from the connect timing out (the right name, but a dead port
    /// or a firewall) — the two suggest opposite fixes.
    /// </summary>
    private static string DescribeSocket(SocketException sock, string? host)
    {
        // HostNotFound, TryAgain and NoData are name-resolution failures; every other socket error
        // is reported as a connect failure. A null host leaves the quoted name empty.
        if (sock.SocketErrorCode is SocketError.HostNotFound or SocketError.TryAgain or SocketError.NoData)
        {
            return "送信サーバー「" + host + "」が見つかりません。SMTPホストの綴りをご確認ください（インターネットにつながっていない場合も、この表示になります）。";
        }

        return ConnectFailedMessage;
    }

    private static bool LooksLikeSendingLimit(string message)
        => message.Contains("limit", StringComparison.OrdinalIgnoreCase)
           || message.Contains("quota", StringComparison.OrdinalIgnoreCase)
           || message.Contains("too many", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// These are suffix matches, so subdomains such as smtp.gmail.com qualify; gmail.com is the
    /// same suffix SmtpConnection.NormalizePassword tests.
    /// </summary>
    internal static bool IsGoogle(string host)
        => host.EndsWith("gmail.com", StringComparison.OrdinalIgnoreCase)
           || host.EndsWith("google.com", StringComparison.OrdinalIgnoreCase);

    internal static bool IsMicrosoft(string host)
        => host.EndsWith("office365.com", StringComparison.OrdinalIgnoreCase)
           || host.EndsWith("outlook.com", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Returns empty for a blank message, so callers can always append the result; the message is
    /// trimmed inside the parentheses.
    /// </summary>
    private static string Detail(Exception ex)
        => string.IsNullOrWhiteSpace(ex.Message) ? string.Empty : "（サーバーの応答: " + ex.Message.Trim() + "）";
}
