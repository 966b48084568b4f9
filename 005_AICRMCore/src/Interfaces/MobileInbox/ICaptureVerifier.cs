/*
 * Decides whether one listed capture is complete, waiting, rejected or unsupported, using a
 * stability snapshot supplied by the caller.
 */
using AI_CRM.Core.MobileInbox.Verification;

namespace AI_CRM.Core.Interfaces.MobileInbox;

/// <summary>1 件のキャプチャが揃っているか（完了・待ち・却下・未対応）を判定する。</summary>
public interface ICaptureVerifier
{
    Task<CaptureVerification> VerifyAsync(
        CaptureCandidate candidate,
        CaptureStabilitySnapshot stability,
        CancellationToken cancellationToken = default);
}
