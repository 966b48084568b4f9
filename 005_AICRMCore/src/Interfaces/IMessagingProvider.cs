namespace AI_CRM.Core.Interfaces;

/// <summary>SMTP connection settings used to send outbound mail.</summary>
public sealed record SmtpServerSettings(string Host, int Port, string Username, string Password);

/// <summary>Result of checking outbound SMTP settings.</summary>
public sealed record SmtpCheckResult(bool Success, string Message);

/// <summary>Result of auto-discovering outbound SMTP settings.</summary>
public sealed record SmtpAutoSetupResult(
    bool Success,
    SmtpServerSettings? Settings,
    string ProviderName,
    string Message);
/// <summary>Result of opening a portal URL.</summary>
public sealed record PortalResult(bool Success, string Url, string Message);
