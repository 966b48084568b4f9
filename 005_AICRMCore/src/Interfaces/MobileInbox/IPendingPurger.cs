using AI_CRM.Core.Domain.Entities;

namespace AI_CRM.Core.Interfaces.MobileInbox
{
    // Plans the non-importable cleanup decision for one pending job —
    // pure, no I/O — so tests can pin the purge rules (rejected
    // off immediately, the 90-day unsupported_schema expiry boundary)
    // without a file system, like IUnsupportedSchemaScanner's split.
    public interface IPendingPurger
    {
        // True when this job's pending files were purged (or found already
        // gone) and its row is now purged_at-stamped; false when the job
        // legitimately does not need purging (still inside its own
        // expiry/false-goal window).
        bool TryPurge(MobileImportJob job, BoundMobileDevice device);
    }
}
