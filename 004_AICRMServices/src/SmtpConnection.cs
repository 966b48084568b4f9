/*
 * Opens a connected, optionally authenticated MailKit SmtpClient and hands it to the caller, who
 * must dispose it. A blank host throws SmtpNotConfiguredException before any network work, and
 * SmtpErrorDescriber turns that exception into its setup message.
 */
using MailKit.Net.Smtp;
using MailKit.Security;

namespace AI_CRM.Services;

/// <summary>
/// Raised when there's no SMTP host to connect to.
/// </summary>
public sealed class SmtpNotConfiguredException : InvalidOperationException
{
    public SmtpNotConfiguredException() : base("SMTP host is not configured.")
    {
    }
}

/// <summary>
/// Opens an authenticated connection to an SMTP server.
/// </summary>
internal static class SmtpConnection
{
    public const int SendTimeoutMs = 30000;
    /// <summary>
    /// With Auto, MailKit uses SSL from the start on port 465 and otherwise upgrades with STARTTLS
    /// when the server offers it.
    /// </summary>
    public const SecureSocketOptions SocketOptions = SecureSocketOptions.Auto;

    public static async Task<SmtpClient> OpenAsync(
        string host,
        int port,
        string username,
        string password,
        int timeoutMs,
        CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(host))
        {
            throw new SmtpNotConfiguredException();
        }

        var trimmedHost = host.Trim();
        // Timeout is the client's network I/O limit in milliseconds; SendTimeoutMs is a value a
        // caller can pass in.
        var client = new SmtpClient
        {
            Timeout = timeoutMs,
        };
        try
        {
            await client.ConnectAsync(trimmedHost, port, SocketOptions, ct);
            // An empty username means connecting without authentication. The username is trimmed,
            // while the password is changed only by NormalizePassword.
            if (!string.IsNullOrEmpty(username))
            {
                await client.AuthenticateAsync(username.Trim(), NormalizePassword(trimmedHost, password), ct);
            }

            return client;
        }
        catch
        {
            // Don't leave a half-open client behind.
            client.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Google shows app passwords with a space after every four characters.
    /// None of the other providers format theirs, so this only ever changes
    /// a Gmail value.
    /// </summary>
    internal static string NormalizePassword(string host, string password)
    {
        // A null password is treated as empty. For a host ending in gmail.com, "abcd efgh ijkl
        // mnop" becomes "abcdefghijklmnop", with both ASCII spaces and full-width U+3000 spaces
        // removed. For any other host the password is returned exactly as given.
        var value = password ?? string.Empty;
        if (!host.EndsWith("gmail.com", StringComparison.OrdinalIgnoreCase))
        {
            return value;
        }

        return value.Replace(" ", string.Empty).Replace("\u3000", string.Empty);
    }
}
