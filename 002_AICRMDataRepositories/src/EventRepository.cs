/*
 * Reads and writes events and their many-to-many links to customers, which are stored as
 * CustomerEvent join rows. GetAllAsync loads only the links of active customers, and
 * GetCustomersByEventIdAsync returns only active customers, while GetByIdAsync loads every link.
 * Adding or removing a link looks the row up by its customer id and event id, and changes nothing
 * when that link is already present or already absent.
 */
using AI_CRM.Core.Domain.Entities;
using AI_CRM.Core.Interfaces;
using Microsoft.EntityFrameworkCore;

//Records stuff that happens 
namespace AI_CRM.Data.Repositories
{
    public class EventRepository : IEventRepository
    {
        private AppDbContext _context;

        public EventRepository(AppDbContext context)
        {
            _context = context;
        }

        public async Task<IEnumerable<Event>> GetAllAsync()
        {
            return await _context.Events
                .Include(e => e.CustomerEvents.Where(ce => ce.Customer.IsActive))
                .OrderByDescending(e => e.EventDate)
                .ToListAsync();
        }

        public async Task<Event?> GetByIdAsync(int id)
        {
            return await _context.Events
                .Include(e => e.CustomerEvents)
                .FirstOrDefaultAsync(e => e.Id == id);
        }

        public async Task<Event> AddAsync(Event ev)
        {
            _context.Events.Add(ev);
            await _context.SaveChangesAsync();
            return ev;
        }

        public async Task<Event> UpdateAsync(Event ev)
        {
            // A detached event is attached with Update, which marks it and the related entities it
            // reaches for saving. An event the context already tracks just has its detected
            // changes saved.
            if (_context.Entry(ev).State == Microsoft.EntityFrameworkCore.EntityState.Detached)
            {
                _context.Events.Update(ev);
            }
            await _context.SaveChangesAsync();
            return ev;
        }

        public async Task<IEnumerable<Event>> GetByCustomerIdAsync(int customerId)
        {
            // Matches events through any link, without checking whether the customer is active and
            // without loading the links themselves.
            return await _context.Events
                .Where(e => e.CustomerEvents.Any(ce => ce.CustomerId == customerId))
                .OrderByDescending(e => e.EventDate)
                .ToListAsync();
        }

        public async Task<IEnumerable<Customer>> GetCustomersByEventIdAsync(int eventId)
        {
            return await _context.Customers
                .Where(c => c.IsActive && c.CustomerEvents.Any(ce => ce.EventId == eventId))
                .ToListAsync();
        }

        // Manages the join between an event and a customer


        public async Task AddCustomerEventAsync(CustomerEvent customerEvent)
        {
            // FindAsync checks tracked entities before it queries the database, using customer id
            // then event id as the key. Linking the same pair twice is a no-op, not an error.
            var existing = await _context.CustomerEvents
                .FindAsync(customerEvent.CustomerId, customerEvent.EventId);

            if (existing is not null)
            {
                return; // already linked, nothing to do
            }

            _context.CustomerEvents.Add(customerEvent);
            await _context.SaveChangesAsync();
        }

        public async Task RemoveCustomerEventAsync(int customerId, int eventId)
        {
            var existing = await _context.CustomerEvents
                .FindAsync(customerId, eventId);

            if (existing is not null)
            {
                _context.CustomerEvents.Remove(existing);
                await _context.SaveChangesAsync();
            }
        }

        public async Task DeleteAsync(int id)
        {
            // Deleting an unknown id does nothing.
            var ev = await _context.Events.FindAsync(id);
            if (ev is not null)
            {
                _context.Events.Remove(ev);
                await _context.SaveChangesAsync();
            }
        }
    }
}
