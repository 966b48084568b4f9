/*
 * A three-way verdict of Stable, RecordAndWait or Wait, with Stable as the zero value.
 */
namespace AI_CRM.Core.MobileInbox.Verification
{
    public enum StabilityVerdict
    {
        Stable = 0,
        RecordAndWait,
        Wait,
    }
}
