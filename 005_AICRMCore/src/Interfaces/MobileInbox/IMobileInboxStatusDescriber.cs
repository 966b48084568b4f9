/*
 * Takes the configured path string as given and reports, asynchronously and cancellably, a
 * MobileInboxStatusDescription for that location.
 */
namespace AI_CRM.Core.Interfaces.MobileInbox
{
    // Resolution and quick reachability state for the inbox location, so a
    // storage problem is visible *before* a phone is being set up.
    public interface IMobileInboxStatusDescriber
    {
        Task<MobileInboxStatusDescription> DescribeAsync(
            string configuredPath, CancellationToken cancellationToken = default);
    }
}
