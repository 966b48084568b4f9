/*
 * Persists staff accounts through the context given to the constructor; adds and updates save at
 * once and hand back the same instance.
 */
using AI_CRM.Core.Domain.Entities;
using AI_CRM.Core.Interfaces;
using Microsoft.EntityFrameworkCore;

namespace AI_CRM.Data.Repositories;

public class UserAccountRepository : IUserAccountRepository
{
    private AppDbContext _context;

    public UserAccountRepository(AppDbContext context) { _context = context; }

    public async Task<IEnumerable<UserAccount>> GetAllAsync(bool includeInactive = false)
    {
        // With includeInactive true the filter passes every row, otherwise only active ones;
        // results run oldest first.
        return await _context.UserAccounts
            .Where(u => includeInactive || u.IsActive)
            .OrderBy(u => u.CreatedAtUtc)
            .ToListAsync();
    }

    public async Task<UserAccount> GetByIdAsync(Guid id)
    {
        // Yields null when no account has this id.
        return await _context.UserAccounts.FirstOrDefaultAsync(u => u.Id == id);
    }

    public async Task<UserAccount> AddAsync(UserAccount user)
    {
        _context.UserAccounts.Add(user);
        await _context.SaveChangesAsync();
        return user;
    }

    public async Task<UserAccount> UpdateAsync(UserAccount user)
    {
        // Update marks every property modified, so all columns are written.
        _context.UserAccounts.Update(user);
        await _context.SaveChangesAsync();
        return user;
    }

    public async Task<int> CountActiveAsync()
    {
        return await _context.UserAccounts.CountAsync(u => u.IsActive);
    }
}
