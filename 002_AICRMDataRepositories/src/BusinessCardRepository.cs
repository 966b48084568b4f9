/*
 * Stores the rows of scanned business-card images, one per image file; each call saves at once.
 * The image files themselves are handled by the image store, not here.
 */
using AI_CRM.Core.Domain.Entities;
using AI_CRM.Core.Interfaces;

namespace AI_CRM.Data.Repositories;

public class BusinessCardRepository : IBusinessCardRepository
{
    private readonly AppDbContext _context;

    public BusinessCardRepository(AppDbContext context)
    {
        _context = context;
    }

    public async Task<BusinessCard> AddAsync(BusinessCard card)
    {
        _context.BusinessCards.Add(card);
        await _context.SaveChangesAsync();
        return card;
    }

    /// <summary>
    /// An unknown id does nothing and raises no error.
    /// </summary>
    public async Task DeleteAsync(int businessCardId)
    {
        var card = await _context.BusinessCards.FindAsync(businessCardId);
        if (card is not null)
        {
            _context.BusinessCards.Remove(card);
            await _context.SaveChangesAsync();
        }
    }
}
