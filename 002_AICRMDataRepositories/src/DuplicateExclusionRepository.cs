/*
 * Stores customer pairs that should never be reported as duplicates of each other, one row per
 * pair. AddAsync and RemoveAsync both pass their ids through DuplicateExclusion.Normalize before
 * comparing or storing them, so their lookups use the same low/high columns as the stored rows.
 * GetAllPairsAsync returns the stored pairs untracked, for read-only use.
 */
using AI_CRM.Core.Domain.Entities;
using AI_CRM.Core.Interfaces;
using Microsoft.EntityFrameworkCore;

namespace AI_CRM.Data.Repositories;

public class DuplicateExclusionRepository : IDuplicateExclusionRepository
{
    private AppDbContext _context;

    public DuplicateExclusionRepository(AppDbContext context)
    {
        _context = context;
    }

    public async Task<IReadOnlyCollection<(int, int)>> GetAllPairsAsync()
    {
        var rows = await _context.DuplicateExclusions
            .AsNoTracking()
            .Select(e => new { e.CustomerIdLow, e.CustomerIdHigh })
            .ToListAsync();

        return rows.Select(r => (r.CustomerIdLow, r.CustomerIdHigh)).ToList();
    }

    public async Task AddAsync(IEnumerable<(int, int)> pairs)
    {
        // Normalizing happens before Distinct, so duplicate pairs within one call reduce to a
        // single entry. Tuples compare by value.
        var normalized = pairs
            .Select(p => DuplicateExclusion.Normalize(p.Item1, p.Item2))
            .Distinct()
            .ToList();

        if (normalized.Count == 0)
            return;

        // Every stored pair is loaded into a set so that the new rows can skip pairs that are
        // already saved.
        var existing = (await _context.DuplicateExclusions
            .Select(e => new { e.CustomerIdLow, e.CustomerIdHigh })
            .ToListAsync())
            .Select(e => (e.CustomerIdLow, e.CustomerIdHigh))
            .ToHashSet();

        var newRows = normalized
            .Where(p => !existing.Contains(p))
            .Select(p => new DuplicateExclusion
            {
                CustomerIdLow = p.Item1,
                CustomerIdHigh = p.Item2,
                CreatedAt = DateTime.UtcNow
            })
            .ToList();

        // If every pair already exists, the method returns without calling SaveChangesAsync.
        if (newRows.Count == 0)
            return;

        _context.DuplicateExclusions.AddRange(newRows);
        await _context.SaveChangesAsync();
    }

    public async Task RemoveAsync(int idA, int idB)
    {
        var (low, high) = DuplicateExclusion.Normalize(idA, idB);
        var row = await _context.DuplicateExclusions
            .FirstOrDefaultAsync(e => e.CustomerIdLow == low && e.CustomerIdHigh == high);

        // Removing a pair that was never stored does nothing and raises no error.
        if (row is not null)
        {
            _context.DuplicateExclusions.Remove(row);
            await _context.SaveChangesAsync();
        }
    }
}
