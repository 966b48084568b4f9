/*
 * Holds outgoing emails as a queue whose rows move from Queued to Sending, then to Sent or to a
 * status the caller chooses. The calls fit a sequence: read GetUnprocessedAsync, call
 * MarkSendingAsync before each attempt, then MarkSentAsync or MarkFailedAsync afterwards. The
 * LastAttemptAt value stamped at those steps is what CountSentOnDateAsync counts against.
 */
using AI_CRM.Core.Domain.Entities;
using AI_CRM.Core.Domain.Enums;
using AI_CRM.Core.Interfaces;
using Microsoft.EntityFrameworkCore;

namespace AI_CRM.Data.Repositories
{
    public class EmailQueueRepository : IEmailQueueRepository
    {
        private AppDbContext _context;

        public EmailQueueRepository(AppDbContext context)
        {
            _context = context;
        }

        public async Task AddRangeAsync(IEnumerable<EmailQueueItem> items)
        {
            // One timestamp is taken so that every item in the batch gets the same CreatedAt. Any
            // incoming status is overwritten with Queued.
            var now = DateTime.UtcNow;
            foreach (var item in items)
            {
                item.Status = EmailQueueStatus.Queued;
                item.CreatedAt = now;
            }

            await _context.EmailQueueItems.AddRangeAsync(items);
            await _context.SaveChangesAsync();
        }

        public async Task<IReadOnlyList<EmailQueueItem>> GetUnprocessedAsync()
        {
            // Items still in Sending are returned too, so an attempt that never reached MarkSent
            // or MarkFailed is picked up again. Results come oldest first.
            return await _context.EmailQueueItems
                .Where(q => q.Status == EmailQueueStatus.Queued || q.Status == EmailQueueStatus.Sending)
                .OrderBy(q => q.CreatedAt)
                .ToListAsync();
        }

        public async Task MarkSendingAsync(int id)
        {
            var item = await _context.EmailQueueItems.FindAsync(id);
            // An unknown id is ignored without error, and the same holds in MarkSentAsync and
            // MarkFailedAsync.
            if (item is not null)
            {
                item.Status = EmailQueueStatus.Sending;
                // AttemptCount rises only here, so it counts attempts started, not failures.
                item.AttemptCount++;
                item.LastAttemptAt = DateTime.UtcNow;
                await _context.SaveChangesAsync();
            }
        }

        public async Task MarkSentAsync(int id)
        {
            var item = await _context.EmailQueueItems.FindAsync(id);
            if (item is not null)
            {
                item.Status = EmailQueueStatus.Sent;
                item.LastAttemptAt = DateTime.UtcNow;
                await _context.SaveChangesAsync();
            }
        }

        public async Task MarkFailedAsync(int id, string errorMessage, EmailQueueStatus resultStatus)
        {
            var item = await _context.EmailQueueItems.FindAsync(id);
            if (item is not null)
            {
                // The caller picks the status, so a failed item can return to Queued for another
                // try or end in another status. AttemptCount is left unchanged.
                item.Status = resultStatus;
                item.LastError = errorMessage;
                item.LastAttemptAt = DateTime.UtcNow;
                await _context.SaveChangesAsync();
            }
        }

        public async Task<int> CountSentOnDateAsync(DateOnly date)
        {
            // The window runs from midnight to the next midnight, with the end excluded. The
            // stamps come from DateTime.UtcNow, so this is a UTC day: a send at 23:59:59 counts
            // for this date, and one at 00:00:00 counts for the next.
            var start = date.ToDateTime(TimeOnly.MinValue);
            var end = start.AddDays(1);
            return await _context.EmailQueueItems
                .CountAsync(q => q.Status == EmailQueueStatus.Sent
                              && q.LastAttemptAt != null
                              && q.LastAttemptAt >= start
                              && q.LastAttemptAt < end);
        }
    }
}
