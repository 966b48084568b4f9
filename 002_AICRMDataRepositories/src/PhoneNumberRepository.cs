/*
 * Replaces all of a customer's phone numbers in a single SaveChanges: it removes the existing rows
 * and inserts the supplied ones as new rows under that customer.
 */
using AI_CRM.Core.Domain.Entities;
using AI_CRM.Core.Interfaces;
using Microsoft.EntityFrameworkCore;

namespace AI_CRM.Data.Repositories;

public class PhoneNumberRepository : IPhoneNumberRepository
{
    private readonly AppDbContext _context;

    public PhoneNumberRepository(AppDbContext context)
    {
        _context = context;
    }

    /// <summary>주어진 고객의 전화번호를 전부 교체합니다.</summary>
    public async Task ReplaceAllAsync(int customerId, IEnumerable<PhoneNumber> phones)
    {
        var existing = await _context.PhoneNumbers
            .Where(p => p.CustomerId == customerId)
            .ToListAsync();

        _context.PhoneNumbers.RemoveRange(existing);

        var seen = new HashSet<string>();
        // Blank values are skipped. Duplicates are judged after trimming and keep the first one,
        // but the untrimmed Value is what gets stored, so "123" and " 123 " save once, as "123".
        foreach (var p in phones.Where(p => !string.IsNullOrWhiteSpace(p.Value)))
        {
            if (seen.Add(p.Value.Trim()))
            {
                // Resetting Id makes every kept phone insert as a new row, even if the object
                // carried the key of a row being removed.
                p.Id = 0;
                p.CustomerId = customerId;
                _context.PhoneNumbers.Add(p);
            }
        }

        // An empty phones list simply deletes all of the customer's numbers.
        await _context.SaveChangesAsync();
    }
}
