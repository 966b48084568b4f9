/*
 * Selects how far one sweep runs. Full is the zero value, so a defaulted mode runs the complete
 * sweep, matching SweepOnceAsync's default argument.
 */
namespace AI_CRM.Core.MobileInbox
{
    // Full is the existing sweep unchanged.
    // DryRunStopAtReceived is the observe-only fallback for an inbox
    // folder that has not demonstrated a client read boundary —
    // it still runs observation,
    // candidate explanation, and status Received publish, and it still
    // fails closed on a missing snapshot room even though no sealed
    // snapshot is ever created.
    public enum MobileInboxSweepMode
    {
        Full = 0,
        DryRunStopAtReceived = 1,
    }
}
