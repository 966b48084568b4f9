using AI_CRM.Core.MobileInbox.Documents;

namespace AI_CRM.Core.Interfaces.MobileInbox;

/// <summary>
/// One <see cref="IMobileInboxTransport.TryReadCaptureStatus"/> answer: the <see cref="CaptureStatusReadResult"/>, and — only
/// when that is <see cref="CaptureStatusReadResult.Present"/> — the parsed <see cref="CaptureStatusDocument"/> (null otherwise).
/// </summary>
/// <param name="Result">The outcome.</param>
/// <param name="Document">The parsed document when <see cref="Result"/> is <see cref="CaptureStatusReadResult.Present"/>; otherwise null.</param>
public sealed record CaptureStatusReadOutcome(CaptureStatusReadResult Result, CaptureStatusDocument? Document = null);
