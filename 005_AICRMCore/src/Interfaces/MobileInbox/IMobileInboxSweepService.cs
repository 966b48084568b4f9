/*
 * Exposes a single sweep call that runs one pass and returns its SweepReport. The mode parameter
 * chooses between the full pass and the observe-only pass defined by MobileInboxSweepMode.
 */
using AI_CRM.Core.MobileInbox;
using AI_CRM.Core.MobileInbox.Verification;

namespace AI_CRM.Core.Interfaces.MobileInbox
{
    // A single arbiter-guarded sweep over the one
    // ready selected path. Full = observation + stat-only verification
    // (never copies, prefix-hashes, or resolves placeholders); its
    // verbose results are observation-only.
    // DryRunStopAtReceived = the observe-only fallback when the
    // selected path lacks a demonstrated read boundary: the same sweep
    // runs up to (not past) the received
    // boundary — observation, candidate explanation, and status
    // Received publish as always, but no sealed-snapshot work.
    // Whether a given user's provisioning level permits any sweeping
    // at all is decided by the caller (UI/CLI) before calling this —
    // DryRunStopAtReceived still fails closed on a missing snapshot
    // room even if a caller misuses it.
    public interface IMobileInboxSweepService
    {
        /// <summary>
        /// Defaults to Full, so a caller that omits the mode gets the complete sweep; the
        /// observe-only pass runs only when DryRunStopAtReceived is passed explicitly.
        /// </summary>
        Task<SweepReport> SweepOnceAsync(
            MobileInboxSweepMode mode = MobileInboxSweepMode.Full,
            CancellationToken cancellationToken = default);
    }
}
