/*
 * Reads and writes per-customer work profiles and searches active customers through them.
 * UpsertAsync keys on CustomerId, so each call either inserts a new profile or overwrites the
 * stored one, and it saves at once. GetBySesFilterAsync runs one SQL query over profiles with
 * their customer and skill links, then narrows the loaded customers in memory. Each list filter is
 * skipped when empty, so an empty filter returns every active customer that has a profile.
 */
using AI_CRM.Core.Domain.Entities;
using AI_CRM.Core.Domain.Queries;
using AI_CRM.Core.Interfaces;
using Microsoft.EntityFrameworkCore;

namespace AI_CRM.Data.Repositories;

public class SesProfileRepository : ISesProfileRepository
{
    private readonly AppDbContext _context;

    public SesProfileRepository(AppDbContext context)
    {
        _context = context;
    }

    /// <summary>
    /// Returns null when the customer has no profile.
    /// </summary>
    public async Task<SesProfile?> GetByCustomerIdAsync(int customerId)
    {
        return await _context.SesProfiles
            .FirstOrDefaultAsync(p => p.CustomerId == customerId);
    }

    /// <summary>
    /// On a match, the stored row keeps its key and any field not copied below; the returned object
    /// is the tracked entity, not the argument.
    /// </summary>
    public async Task<SesProfile> UpsertAsync(SesProfile profile)
    {
        var existing = await _context.SesProfiles
            .FirstOrDefaultAsync(p => p.CustomerId == profile.CustomerId);

        if (existing == null)
        {
            _context.SesProfiles.Add(profile);
        }
        else
        {
            existing.SesRole = profile.SesRole;
            existing.EmploymentType = profile.EmploymentType;
            existing.YearsOfExperience = profile.YearsOfExperience;
            existing.AvailabilityStatus = profile.AvailabilityStatus;
            existing.AvailableFrom = profile.AvailableFrom;
            existing.WorkLocation = profile.WorkLocation;
            existing.NearestStation = profile.NearestStation;
            existing.MonthlyRate = profile.MonthlyRate;
            // Reassigning hands the caller the stored entity with its existing key instead of the
            // untracked input.
            profile = existing;
        }

        await _context.SaveChangesAsync();
        return profile;
    }

    public async Task<IEnumerable<Customer>> GetBySesFilterAsync(SesSearchFilter filter)
    {
        // Loading Customer and CustomerSesSkills here lets the in-memory skill, region and rank
        // filters read them without more queries.
        IQueryable<SesProfile> profileQuery = _context.SesProfiles
            .Include(p => p.Customer)
                .ThenInclude(c => c.CustomerSesSkills)
            .Where(p => p.Customer != null && p.Customer.IsActive);

        // Push the filter conditions down to SQL where they're simple property
        // comparisons; keep skill and region filters as in-memory post-processing.
        if (filter.SesRoles.Count > 0)
            profileQuery = profileQuery.Where(p => filter.SesRoles.Contains(p.SesRole));

        if (filter.EmploymentTypes.Count > 0)
            profileQuery = profileQuery.Where(p => filter.EmploymentTypes.Contains(p.EmploymentType));

        if (filter.AvailabilityStatuses.Count > 0)
            profileQuery = profileQuery.Where(p => filter.AvailabilityStatuses.Contains(p.AvailabilityStatus));

        // Both this date bound and the rate bounds below are inclusive, so a profile available
        // exactly on the given date still matches.
        if (filter.AvailableBeforeDate.HasValue)
            profileQuery = profileQuery.Where(p => p.AvailableFrom <= filter.AvailableBeforeDate.Value);

        if (filter.WorkLocations.Count > 0)
            profileQuery = profileQuery.Where(p => filter.WorkLocations.Contains(p.WorkLocation));

        if (filter.MonthlyRateMin.HasValue)
            profileQuery = profileQuery.Where(p => p.MonthlyRate >= filter.MonthlyRateMin.Value);

        if (filter.MonthlyRateMax.HasValue)
            profileQuery = profileQuery.Where(p => p.MonthlyRate <= filter.MonthlyRateMax.Value);

        var profiles = await profileQuery.ToListAsync();

        // In-memory: skills intersection and region filter
        var customers = profiles.Select(p => p.Customer!).Where(c => c != null);

        // A customer is kept when any one of its skills matches any requested ID; asking for
        // skills 3 and 7 keeps someone who has only skill 7.
        if (filter.SkillIds.Count > 0)
        {
            customers = customers.Where(c =>
                c.CustomerSesSkills.Any(cs => filter.SkillIds.Contains(cs.SesSkillId)));
        }

        if (filter.Regions.Count > 0)
            customers = customers.Where(c => filter.Regions.Contains(c.Region));

        if (filter.Ranks.Count > 0)
            customers = customers.Where(c => filter.Ranks.Contains(c.Rank));

        // These in-memory filters run when the caller enumerates the result.
        return customers;
    }
}
