/*
 * Holds the exact lower-case snake_case wire strings for import error codes, one constant per
 * failure kind. Because they are const, each value is copied into calling code at compile time, so
 * any assembly that uses one must be rebuilt when it changes.
 */
namespace AI_CRM.Core.MobileInbox.Import
{
    // Plain strings rather than an enum only because SyncChange.Operation and
    // the sync protocol documentation spell these names exact-case,
    // and an enum's name (e.g. "Rejected") would need an explicit, easily-
    // missed case conversion to match. These are constants, not an open-ended
    // set — they only ever come from one place (TryApplyOne and its own
    // pending-file cleanup path).
    public static class MobileImportErrorCodes
    {
        public const string Rejected = "rejected";
        /// <summary>
        /// Same meaning as MobileCaptureStatus.VerificationFailed, spelled in snake_case instead of
        /// PascalCase.
        /// </summary>
        public const string VerificationFailed = "verification_failed";
        public const string UnsupportedSchema = "unsupported_schema";
        // Distinct from plain unsupported_schema: after 90 days the PC
        // deletes the pending pair itself and marks the row this, so the
        // mobile app can tell its own retry-wizard action apart from a
        // silently-vanished file.
        public const string UnsupportedSchemaExpired = "unsupported_schema_expired";
        public const string PcUpdateRequired = "pc_update_required";
        /// <summary>
        /// Sits alongside MobileImportStep.QuotaExceeded and
        /// MobileCaptureStatus.WaitingForQuotaReset: the code names the cause, while that status
        /// names the waiting state.
        /// </summary>
        public const string QuotaExceeded = "quota_exceeded";
        // Reports/confirms "scanning since X, this long" without consuming a
        // retry-threshold slot; plain scan_failed (below) is the one that
        // only counts once 24 hours of wall-clock time have passed since
        // that retry was first reported (scan_failed_at), not just since it
        // was first noticed (scan_started_at).
        public const string ScanInProgress = "scan_in_progress";
        public const string ScanFailed = "scan_failed";
    }
}
