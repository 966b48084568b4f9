/*
 * Fills message templates for a customer and optional event by handing them to
 * PlaceholderResolverService.
 */
using AI_CRM.Core.Domain.Entities;
using AI_CRM.Core.Interfaces;

namespace AI_CRM.Core.Services;

public class SnsMessageService : ISnsMessageService
{
    private readonly PlaceholderResolverService _placeholderResolver;

    public SnsMessageService(PlaceholderResolverService placeholderResolver)
    {
        _placeholderResolver = placeholderResolver;
    }

    public string ResolveMessage(string template, Customer customer, Event? eventContext)
    {
        return _placeholderResolver.Resolve(template, customer, eventContext);
    }
}
