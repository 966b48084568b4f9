/*
 * Reads the audit log for the audit screen. SearchAsync and CountAsync share one filter (time
 * range as a half-open UTC interval [FromUtc, ToUtc), entity type, user), so the total matches
 * the pages. Pages are one-based and newest first. Rows are read untracked.
 */
using AI_CRM.Core.Domain.Entities;
using AI_CRM.Core.Domain.Queries;
using AI_CRM.Core.Interfaces;
using Microsoft.EntityFrameworkCore;

namespace AI_CRM.Data.Repositories;

public class AuditLogRepository : IAuditLogRepository
{
    private readonly AppDbContext _context;

    public AuditLogRepository(AppDbContext context)
    {
        _context = context;
    }

    public async Task<IEnumerable<AuditLog>> SearchAsync(AuditLogQuery query) =>
        await Filter(query)
            .OrderByDescending(a => a.TimestampUtc).ThenByDescending(a => a.Id)
            .Skip((query.Page - 1) * query.PageSize)
            .Take(query.PageSize)
            .ToListAsync();

    public async Task<int> CountAsync(AuditLogQuery query) => await Filter(query).CountAsync();

    private IQueryable<AuditLog> Filter(AuditLogQuery query)
    {
        var q = _context.AuditLogs.AsNoTracking();
        if (query.FromUtc is { } from) q = q.Where(a => a.TimestampUtc >= from);
        if (query.ToUtc is { } to) q = q.Where(a => a.TimestampUtc < to);
        if (!string.IsNullOrEmpty(query.EntityType)) q = q.Where(a => a.EntityType == query.EntityType);
        if (query.UserId is { } userId) q = q.Where(a => a.UserId == userId);
        return q;
    }
}
