/*
 * Keeps the shared skill catalogue, where skills are looked up by exact name and each add or
 * delete is saved at once.
 */
using AI_CRM.Core.Domain.Entities;
using AI_CRM.Core.Interfaces;
using Microsoft.EntityFrameworkCore;

namespace AI_CRM.Data.Repositories;

public class SesSkillRepository : ISesSkillRepository
{
    private readonly AppDbContext _context;

    public SesSkillRepository(AppDbContext context)
    {
        _context = context;
    }

    public async Task<IEnumerable<SesSkill>> GetAllAsync()
    {
        return await _context.SesSkills
            .OrderBy(s => s.Name)
            .ToListAsync();
    }

    /// <summary>
    /// A skill that already has this name is returned unchanged and keeps its stored category even
    /// if the given one differs; only a newly created skill takes category.
    /// </summary>
    public async Task<SesSkill> GetOrCreateAsync(string name, string category)
    {
        var existing = await _context.SesSkills.FirstOrDefaultAsync(s => s.Name == name);
        if (existing != null) return existing;

        var skill = new SesSkill { Name = name, Category = category };
        _context.SesSkills.Add(skill);
        await _context.SaveChangesAsync();
        return skill;
    }

    public async Task<SesSkill> AddAsync(SesSkill skill)
    {
        _context.SesSkills.Add(skill);
        await _context.SaveChangesAsync();
        return skill;
    }

    /// <summary>
    /// An unknown id does nothing and saves nothing.
    /// </summary>
    public async Task DeleteAsync(int id)
    {
        var skill = await _context.SesSkills.FindAsync(id);
        if (skill != null)
        {
            _context.SesSkills.Remove(skill);
            await _context.SaveChangesAsync();
        }
    }
}
