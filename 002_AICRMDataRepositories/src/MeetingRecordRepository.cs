/*
 * Reads and writes meeting records through a shared AppDbContext, and every method saves its own
 * change at once. Lists come back newest meeting first. UpdateAsync copies fields onto the
 * instance the context already tracks, so the context never holds two instances with one key.
 */
using AI_CRM.Core.Domain.Entities;
using AI_CRM.Core.Interfaces;
using Microsoft.EntityFrameworkCore;

namespace AI_CRM.Data.Repositories;

public class MeetingRecordRepository : IMeetingRecordRepository
{
    private readonly AppDbContext _context;

    public MeetingRecordRepository(AppDbContext context)
    {
        _context = context;
    }

    /// <summary>
    /// Returns an empty list, not null, when the customer has no meetings. Unlike GetAllAsync, it
    /// does not load the Customer navigation.
    /// </summary>
    public async Task<IEnumerable<MeetingRecord>> GetByCustomerIdAsync(int customerId)
    {
        return await _context.MeetingRecords
            .Where(m => m.CustomerId == customerId)
            .OrderByDescending(m => m.MeetingAt)
            .ToListAsync();
    }

    public async Task<IEnumerable<MeetingRecord>> GetAllAsync()
    {
        // v0.9.17: 회의 리스트 화면이 담당자 / 거래처그룹 컬럼·필터를 표시하려고
        // Customer navigation(상수 FK) 을 함께 로드한다.
        return await _context.MeetingRecords
            .Include(m => m.Customer)
            .OrderByDescending(m => m.MeetingAt)
            .ToListAsync();
    }

    public async Task<MeetingRecord> AddAsync(MeetingRecord record)
    {
        _context.MeetingRecords.Add(record);
        await _context.SaveChangesAsync();
        return record;
    }

    public async Task<MeetingRecord> UpdateAsync(MeetingRecord record)
    {
        // v0.3.2: 추적 충돌 회피 — 이미 로드된 엔티티를 ID로 찾아 값 복사 후 저장.
        // (Update() 는 동일 ID 엔티티가 이미 추적 중일 때 InvalidOperationException 발생)
        var existing = await _context.MeetingRecords.FindAsync(record.Id);
        // FindAsync checks the entities the context already tracks before it queries, so existing
        // is the tracked instance whenever one is present.
        if (existing is null)
        {
            // 추적되지 않는 경우 — 그대로 부착
            _context.MeetingRecords.Update(record);
            await _context.SaveChangesAsync();
            return record;
        }

        // 본문 / 제목 / 일시 / 고객 변경 (필요 시 확장)
        existing.CustomerId   = record.CustomerId;
        existing.Title        = record.Title;
        existing.MeetingAt    = record.MeetingAt;
        existing.MarkdownBody = record.MarkdownBody;

        await _context.SaveChangesAsync();
        return existing;
    }

    public async Task DeleteAsync(int id)
    {
        var record = await _context.MeetingRecords.FindAsync(id);
        // Deleting an id that does not exist does nothing and raises no error.
        if (record is not null)
        {
            _context.MeetingRecords.Remove(record);
            await _context.SaveChangesAsync();
        }
    }
}
