/*
 * Enumerates the outcomes of judging a status write, with Write as zero and each other value
 * numbered upward from it.
 */
namespace AI_CRM.Core.MobileInbox
{
    public enum StatusWriteVerdict
    {
        Write = 0,
        AlreadyPublished,
        Stale,
        CaptureIdMismatch,
        MobileOwnedStatus,
        ImportedIsTerminal,
        UnsupportedSchemaVersion,
    }
}
