/*
 * Each status carries an explicit number, so an integer comparison follows the forward order:
 * Received (2) may advance to Analyzing (3), not the reverse. Inserting a value in the middle
 * would shift that order.
 */
namespace AI_CRM.Core.MobileInbox
{
    // Ordinal order is the legal forward publication order; `purged` is not a
    // value here because it is stamped on an ordinary row rather than used as
    // a status.
    public enum MobileCaptureStatus
    {
        Uploading = 0,
        Uploaded = 1,
        Received = 2,
        Analyzing = 3,
        Imported = 4,
        WaitingForQuotaReset = 5,
        VerificationFailed = 6,
        UnsupportedSchema = 7,
        ScanFailed = 8,
        Rejected = 9,
        PcUpdateRequired = 10,
    }
}
