using AI_CRM.Core.MobileInbox;

namespace AI_CRM.Core.Interfaces.MobileInbox;

/// <summary>Outcome of a revision-guarded capture status write.</summary>
public sealed record CaptureStatusWriteOutcome(
    CaptureStatusWriteResult Result,
    StatusWriteVerdict? Verdict = null,
    long? Revision = null);

/// <summary>Request to publish the status of a mobile capture.</summary>
public sealed record CaptureStatusPublishRequest(
    string DeviceUuid,
    string CaptureId,
    MobileCaptureStatus Status,
    long? ExpectedRevision = null,
    int? CustomerCount = null,
    bool Retryable = false,
    DateTimeOffset? RetryAfter = null,
    string? Message = null);
