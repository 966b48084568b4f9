/*
 * Supplies the inbox root path and reports whether any root has been configured.
 */
namespace AI_CRM.Core.Interfaces.MobileInbox
{
    public interface IMobileInboxPathResolver
    {
        string? GetInboxRoot();
        bool IsConfigured { get; }
    }
}
