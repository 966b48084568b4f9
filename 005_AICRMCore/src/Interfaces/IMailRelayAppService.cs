/*
 * Three positional records for relay results; every field except the flags is nullable.
 */
namespace AI_CRM.Core.Interfaces;

public record MailRelaySendResult(bool Success, string? MessageId, string? ErrorCode);
public record MailRelayStatus(bool Configured, string? FromAddress);
public record MailSuppression(string? EmailHash, string? EmailMasked, string? Reason);
