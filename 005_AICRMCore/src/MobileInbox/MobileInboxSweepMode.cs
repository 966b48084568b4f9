/*
 * Selects how far one sweep runs. Full is the zero value, so a defaulted mode runs the complete
 * sweep, matching SweepOnceAsync's default argument.
 */
namespace AI_CRM.Core.MobileInbox
{
    // ADR-013 (Task 8.0): Full is the existing sweep unchanged.
    // DryRunStopAtReceived is ADR-013's observe-only fallback for an inbox
    // folder that has not demonstrated a client read boundary
    // (MOBILE-INBOX-037 lifecycle failed) — it still runs observation,
    // candidate explanation, and status Received publish, and it still
    // fails closed on a missing snapshot room even though no sealed
    // snapshot is ever created.
    public enum MobileInboxSweepMode
    {
        Full = 0,
        DryRunStopAtReceived = 1,
    }
}
