/*
 * Carries one status update the PC sends back to the phone for a capture, with revision and retry
 * hints.
 */
namespace AI_CRM.Core.MobileInbox.Documents;

public sealed record CaptureStatusUpdate(
    string CaptureId,
    MobileCaptureStatus Status,
    long Revision,
    DateTimeOffset UpdatedAtUtc,
    string PcUuid,
    string PcName,
    int? CustomerCount,
    bool Retryable,
    DateTimeOffset? RetryAfter,
    string Message);
