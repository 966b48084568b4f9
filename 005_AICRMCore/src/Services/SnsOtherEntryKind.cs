/*
 * Three buckets for an extra social-network entry. Account is the zero value, so an unset kind
 * defaults to Account, not Junk.
 */
namespace AI_CRM.Core.Services
{
    // The three kinds the "other SNS" block captures (org card only —
    // contact OCR has exactly one SNS slot under its text contract,
    // and never uses this). See SnsClassifierService for what makes a
    // given value land in one bucket rather than another.
    public enum SnsOtherEntryKind
    {
        Account,
        Info,
        Junk
    }
}
