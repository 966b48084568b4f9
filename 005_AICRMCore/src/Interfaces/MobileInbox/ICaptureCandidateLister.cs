/*
 * Lists capture candidates in one bound device's pending folder, asynchronously and with support
 * for cancellation.
 */
namespace AI_CRM.Core.Interfaces.MobileInbox;

/// <summary>端末の pending フォルダから取り込み候補を列挙する。</summary>
public interface ICaptureCandidateLister
{
    Task<IReadOnlyList<CaptureCandidate>> ListCandidatesAsync(
        BoundMobileDevice device,
        CancellationToken cancellationToken = default);
}
