/*
 * Declares asynchronous device discovery, which returns one MobileDeviceSurvey snapshot per call
 * and takes an optional cancellation token.
 */
using AI_CRM.Core.MobileInbox;

namespace AI_CRM.Core.Interfaces.MobileInbox
{
    // Discovers bound mobile devices and the captures waiting in each
    // devices/<uuid>/ subtree. Read-only: it never changes any status and never
    // writes into the inbox, so it is safe to run on a bare NAS.
    public interface IMobileInboxScanner
    {
        Task<MobileDeviceSurvey> GetDevicesAsync(
            CancellationToken cancellationToken = default);
    }
}
