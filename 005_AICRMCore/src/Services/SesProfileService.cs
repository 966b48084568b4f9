/*
 * Thin service over the SES-profile and customer repositories. Reads and searches go straight to
 * the repository. Upsert binds the profile to the given customer ID, and opt-out and opt-in load
 * the customer, change the flag and save it back.
 */
using AI_CRM.Core.Domain.Entities;
using AI_CRM.Core.Domain.Queries;
using AI_CRM.Core.Interfaces;

namespace AI_CRM.Core.Services;

public class SesProfileService : ISesProfileService
{
    private readonly ISesProfileRepository _sesProfileRepository;
    private readonly ICustomerRepository _customerRepository;

    public SesProfileService(
        ISesProfileRepository sesProfileRepository,
        ICustomerRepository customerRepository)
    {
        _sesProfileRepository = sesProfileRepository;
        _customerRepository = customerRepository;
    }

    public Task<SesProfile?> GetByCustomerIdAsync(int customerId)
    {
        return _sesProfileRepository.GetByCustomerIdAsync(customerId);
    }

    public async Task<SesProfile> UpsertAsync(int customerId, SesProfile profile)
    {
        // The customerId argument overrides whatever CustomerId the caller put on the profile.
        profile.CustomerId = customerId;
        return await _sesProfileRepository.UpsertAsync(profile);
    }

    public Task<IEnumerable<Customer>> SearchBySesFilterAsync(SesSearchFilter filter)
    {
        return _sesProfileRepository.GetBySesFilterAsync(filter);
    }

    public async Task OptOutAsync(int customerId)
    {
        // Both opt-out and opt-in throw KeyNotFoundException for an unknown ID, so nothing is
        // saved.
        var customer = await _customerRepository.GetByIdAsync(customerId)
            ?? throw new KeyNotFoundException($"Customer {customerId} not found.");

        customer.IsOptedOut = true;
        // UpdatedAt is set even when the flag already had this value.
        customer.UpdatedAt = DateTime.UtcNow;
        await _customerRepository.UpdateAsync(customer);
    }

    public async Task OptInAsync(int customerId)
    {
        var customer = await _customerRepository.GetByIdAsync(customerId)
            ?? throw new KeyNotFoundException($"Customer {customerId} not found.");

        customer.IsOptedOut = false;
        customer.UpdatedAt = DateTime.UtcNow;
        await _customerRepository.UpdateAsync(customer);
    }
}
