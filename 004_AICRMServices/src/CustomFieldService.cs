/*
 * Stores extra field definitions and per-customer values through the shared AppDbContext, and each
 * write saves at once. Deleting a definition only clears IsActive, so listings hide it while its
 * stored values stay readable.
 */
using Microsoft.EntityFrameworkCore;
using AI_CRM.Core.Domain.Entities;
using AI_CRM.Core.Interfaces;
using AI_CRM.Data;
using AI_CRM.Core.Services;

namespace AI_CRM.Services;

public class CustomFieldService : ICustomFieldService
{
    private readonly AppDbContext _db;
    public CustomFieldService(AppDbContext db) => _db = db;

    /// <summary>
    /// Returns only active definitions, sorted by DisplayOrder with Id breaking ties, so two fields
    /// that are both at order 2 keep a fixed sequence.
    /// </summary>
    public async Task<IEnumerable<CustomFieldDefinition>> GetDefinitionsAsync() =>
        await _db.CustomFieldDefinitions
            .Where(d => d.IsActive)
            .OrderBy(d => d.DisplayOrder).ThenBy(d => d.Id)
            .ToListAsync();

    public async Task<CustomFieldDefinition> CreateDefinitionAsync(CustomFieldDefinition def)
    {
        def.CreatedAt = DateTime.UtcNow;
        _db.CustomFieldDefinitions.Add(def);
        await _db.SaveChangesAsync();
        return def;
    }

    public async Task<CustomFieldDefinition> UpdateDefinitionAsync(CustomFieldDefinition def)
    {
        _db.CustomFieldDefinitions.Update(def);
        await _db.SaveChangesAsync();
        return def;
    }

    public async Task DeleteDefinitionAsync(int id)
    {
        var def = await _db.CustomFieldDefinitions.FindAsync(id);
        // An unknown id is ignored without error.
        if (def != null) { def.IsActive = false; await _db.SaveChangesAsync(); }
    }

    public async Task<IEnumerable<CustomFieldValue>> GetValuesAsync(int customerId) =>
        await _db.CustomFieldValues
            .Include(v => v.Definition)
            .Where(v => v.CustomerId == customerId)
            .ToListAsync();

    public async Task SetValueAsync(int customerId, int definitionId, string? value)
    {
        // This is an upsert keyed on the customer and definition pair: an existing row is
        // overwritten, otherwise a new one is added, and a null value is stored as null rather
        // than removing the row.
        var existing = await _db.CustomFieldValues
            .FirstOrDefaultAsync(v => v.CustomerId == customerId && v.CustomFieldDefinitionId == definitionId);
        if (existing != null) { existing.Value = value; existing.UpdatedAt = DateTime.UtcNow; }
        else _db.CustomFieldValues.Add(new CustomFieldValue { CustomerId = customerId, CustomFieldDefinitionId = definitionId, Value = value, UpdatedAt = DateTime.UtcNow });
        await _db.SaveChangesAsync();
    }

    public async Task<Dictionary<string, string?>> GetValuesDictAsync(int customerId)
    {
        var values = await _db.CustomFieldValues.Include(v => v.Definition)
            .Where(v => v.CustomerId == customerId).ToListAsync();
        // Keys come from each definition's FieldKey, and values of inactive definitions are
        // included; when two definitions share a FieldKey, the active one, then the newest,
        // supplies the value.
        return values.GroupBy(v => v.Definition.FieldKey)
            .ToDictionary(g => g.Key, g => g.OrderByDescending(v => v.Definition.IsActive)
                .ThenByDescending(v => v.Definition.Id).First().Value);
    }
}
