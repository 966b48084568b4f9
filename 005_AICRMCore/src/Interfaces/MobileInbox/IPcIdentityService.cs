/*
 * Exposes this PC's identity as two read-only strings, a UUID and a display name, with no setter
 * in the contract.
 */
namespace AI_CRM.Core.Interfaces.MobileInbox
{
    public interface IPcIdentityService
    {
        // This PC's identity, replicated through ordinary sync so every
        // team member sees the same avatar/name for a given bound device,
        // independent of which PC was opened.
        string PcUuid { get; }
        string PcName { get; }
    }
}
