/*
 * Reads and writes the company master. Lists come back ordered by name; searching matches a
 * substring of the name. UpdatedAt is stamped here in UTC on insert and update. Deleting a company
 * leaves its customers in place and only clears their link (the relation is SET NULL).
 * GetOrCreateAsync finds a company by its exact name and creates it when none exists.
 */
using AI_CRM.Core.Domain.Entities;
using AI_CRM.Core.Interfaces;
using Microsoft.EntityFrameworkCore;

namespace AI_CRM.Data.Repositories;

public class CompanyRepository : ICompanyRepository
{
    private readonly AppDbContext _context;

    public CompanyRepository(AppDbContext context)
    {
        _context = context;
    }

    public async Task<IEnumerable<Company>> GetAllAsync() =>
        await _context.Companies.OrderBy(c => c.Name).ToListAsync();

    public async Task<IEnumerable<Company>> SearchAsync(string keyword) =>
        await _context.Companies
            .Where(c => c.Name.Contains(keyword))
            .OrderBy(c => c.Name)
            .ToListAsync();

    public async Task<Company?> GetByIdAsync(int id) =>
        await _context.Companies.FindAsync(id);

    public async Task<Company> AddAsync(Company company)
    {
        company.UpdatedAt = DateTime.UtcNow;
        _context.Companies.Add(company);
        await _context.SaveChangesAsync();
        return company;
    }

    public async Task<Company> UpdateAsync(Company company)
    {
        company.UpdatedAt = DateTime.UtcNow;
        _context.Companies.Update(company);
        await _context.SaveChangesAsync();
        return company;
    }

    public async Task DeleteAsync(int id)
    {
        var company = await _context.Companies.FindAsync(id);
        if (company is not null)
        {
            _context.Companies.Remove(company);
            await _context.SaveChangesAsync();
        }
    }

    public async Task<Company> GetOrCreateAsync(string name)
    {
        var company = await _context.Companies.FirstOrDefaultAsync(c => c.Name == name);
        return company ?? await AddAsync(new Company { Name = name });
    }
}
