/*
 * Replaces the whole set of email addresses for one customer. The old rows are marked for
 * deletion, the new ones are filtered and added, and a single SaveChangesAsync writes both changes
 * together.
 */
using AI_CRM.Core.Domain.Entities;
using AI_CRM.Core.Interfaces;
using Microsoft.EntityFrameworkCore;

namespace AI_CRM.Data.Repositories
{
    public class EmailAddressRepository : IEmailAddressRepository
    {
        private AppDbContext _context;

        public EmailAddressRepository(AppDbContext context)
        {
            _context = context;
        }

        public async Task ReplaceAllAsync(int customerId, IEnumerable<EmailAddress> emails)
        {
            var existing = await _context.EmailAddresses
                .Where(e => e.CustomerId == customerId)
                .ToListAsync();

            _context.EmailAddresses.RemoveRange(existing);

            var seen = new HashSet<string>();
            foreach (var email in emails.Where(e => !string.IsNullOrWhiteSpace(e.Value)))
            {
                var normalized = email.Value.Trim().ToLowerInvariant();
                if (!seen.Add(normalized))
                    continue;

                // Resetting Id makes the context treat each incoming object as a new row, even if
                // it carried an old key.
                email.Id = 0;
                email.CustomerId = customerId;
                _context.EmailAddresses.Add(email);
            }

            await _context.SaveChangesAsync();
        }
    }
}
