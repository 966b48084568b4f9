/*
 * Lists the outcomes an import pass can report for one capture. NotDue is the zero value, so a
 * default-initialized step reads as nothing due.
 */
namespace AI_CRM.Core.Interfaces.MobileInbox
{
    public enum MobileImportStep
    {
        NotDue = 0,
        WorkCopyMissing,
        PcUpdateRequired,
        Imported,
        QuotaExceeded,
        // Reports/confirms and returns NotDue — never counts toward
        // "waiting" (scan_started_at worth of result, not a work file).
        ScanInProgress,
        // Reports/confirms, then retries — counts toward "waiting".
        ScanRetry,
        ScanFailed,
    }
}
