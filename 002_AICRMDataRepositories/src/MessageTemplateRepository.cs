/*
 * Stores message templates and the history of messages sent, and each method saves immediately on
 * the shared AppDbContext. Templates are listed alphabetically by Name, and only
 * GetByIdWithAttachmentsAsync loads their Attachments. Timestamps are stamped here in UTC and
 * overwrite whatever the caller supplied: CreatedAt and UpdatedAt on insert, UpdatedAt on update,
 * and SentAt when a history is added.
 */
using AI_CRM.Core.Domain.Entities;
using AI_CRM.Core.Domain.Enums;
using AI_CRM.Core.Interfaces;
using Microsoft.EntityFrameworkCore;

namespace AI_CRM.Data.Repositories;

public class MessageTemplateRepository : IMessageTemplateRepository
{
    private readonly AppDbContext _context;

    public MessageTemplateRepository(AppDbContext context)
    {
        _context = context;
    }

    // ========== 템플릿 CRUD ==========

    public async Task<IEnumerable<MessageTemplate>> GetAllAsync()
    {
        return await _context.MessageTemplates
            .OrderBy(t => t.Name)
            .ToListAsync();
    }

    public async Task<IEnumerable<MessageTemplate>> GetByTypeAsync(TemplateType type)
    {
        return await _context.MessageTemplates
            .Where(t => t.TemplateType == type)
            .OrderBy(t => t.Name)
            .ToListAsync();
    }

    public async Task<MessageTemplate?> GetByIdWithAttachmentsAsync(int id)
    {
        return await _context.MessageTemplates
            .Include(t => t.Attachments)
            .FirstOrDefaultAsync(t => t.Id == id);
    }

    public async Task<MessageTemplate> AddAsync(MessageTemplate template)
    {
        // The clock is read twice, so CreatedAt and UpdatedAt can differ by a tick on a new
        // template.
        template.CreatedAt = DateTime.UtcNow;
        template.UpdatedAt = DateTime.UtcNow;
        _context.MessageTemplates.Add(template);
        await _context.SaveChangesAsync();
        return template;
    }

    public async Task<MessageTemplate> UpdateAsync(MessageTemplate template)
    {
        template.UpdatedAt = DateTime.UtcNow;
        // Update attaches the instance and marks it modified without looking for a tracked copy.
        // The caller must pass the tracked instance itself, or one whose Id the context is not
        // tracking, because Update throws when another instance with that key is already tracked.
        _context.MessageTemplates.Update(template);
        await _context.SaveChangesAsync();
        return template;
    }

    public async Task DeleteAsync(int id)
    {
        var template = await _context.MessageTemplates.FindAsync(id);
        if (template is not null)
        {
            _context.MessageTemplates.Remove(template);
            await _context.SaveChangesAsync();
        }
    }

    // ========== 발송 이력 ==========

    public async Task<MessageSendHistory> AddSendHistoryAsync(MessageSendHistory history)
    {
        history.SentAt = DateTime.UtcNow;
        _context.MessageSendHistories.Add(history);
        await _context.SaveChangesAsync();
        return history;
    }

    /// <summary>
    /// page is 1-based. Page 1 with pageSize 20 skips 0 rows and takes 20, and page 3 skips 40. The
    /// Details of each history are loaded.
    /// </summary>
    public async Task<IEnumerable<MessageSendHistory>> GetSendHistoriesAsync(int page, int pageSize)
    {
        return await _context.MessageSendHistories
            .Include(h => h.Details)
            .OrderByDescending(h => h.SentAt)
            .Skip((page - 1) * pageSize)
            .Take(pageSize)
            .ToListAsync();
    }

    public async Task<IEnumerable<MessageSendHistory>> GetSendHistoriesByCustomerIdAsync(int customerId)
    {
        // The Where keeps only histories with at least one detail for this customer. The filtered
        // Include then loads just that customer's details, so each result's Details is a subset of
        // its stored rows, not the full list.
        return await _context.MessageSendHistories
            .Where(h => h.Details.Any(d => d.CustomerId == customerId))
            .Include(h => h.Details.Where(d => d.CustomerId == customerId))
            .OrderByDescending(h => h.SentAt)
            .ToListAsync();
    }

    public async Task<MessageSendHistory?> GetSendHistoryByIdAsync(int id)
    {
        return await _context.MessageSendHistories
            .Include(h => h.Details)
            .FirstOrDefaultAsync(h => h.Id == id);
    }

    public async Task<MessageSendHistory> UpdateSendHistoryAsync(MessageSendHistory history)
    {
        // The same Update rule as for templates applies, and SentAt is left as it was.
        _context.MessageSendHistories.Update(history);
        await _context.SaveChangesAsync();
        return history;
    }
}
