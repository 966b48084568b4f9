/*
 * Persists mobile import jobs keyed by CaptureId and uses the database constraint on that key to
 * catch a repeated first submission of the same capture. TryInsertProcessingAsync is the gate:
 * true means this call created the job, and false means another request already did, so the caller
 * should read it through GetAsync. GetResumableAsync and GetUnsettledAsync pick out jobs for
 * follow-up work, oldest CreatedAt first. GetLiveCaptureIdsAsync returns every stored CaptureId so
 * callers can check whether a capture still has a job.
 */
using AI_CRM.Core.Domain.Entities;
using AI_CRM.Core.Domain.Enums;
using AI_CRM.Core.Interfaces;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;

namespace AI_CRM.Data.Repositories;

public class MobileImportJobRepository : IMobileImportJobRepository
{
    private readonly AppDbContext _context;

    public MobileImportJobRepository(AppDbContext context)
    {
        _context = context;
    }

    public async Task<MobileImportJob?> GetAsync(string captureId)
    {
        return await _context.MobileImportJobs.FirstOrDefaultAsync(j => j.CaptureId == captureId);
    }

    public async Task<bool> TryInsertProcessingAsync(MobileImportJob job)
    {
        var entry = _context.MobileImportJobs.Add(job);
        // Only primary-key or unique violations become false. Any other DbUpdateException
        // propagates and leaves the job tracked as Added. Detaching the job on a conflict keeps a
        // later SaveChanges on this context from retrying the failed insert.
        try
        {
            await _context.SaveChangesAsync();
            return true;
        }
        catch (DbUpdateException ex) when (IsUniqueViolation(ex))
        {
            // CaptureId UNIQUE/PK 충돌 — 같은 캡처의 동시·중복 첫 요청.
            // 삽입된 행이 아직 커밋되지 않았을 수 있으니 호출자가 폴링하도록 false 반환.
            entry.State = EntityState.Detached;
            return false;
        }
    }

    public async Task UpdateAsync(MobileImportJob job)
    {
        _context.MobileImportJobs.Update(job);
        await _context.SaveChangesAsync();
    }

    public async Task<IReadOnlyList<MobileImportJob>> GetResumableAsync()
    {
        // Only jobs in these three statuses are returned; every other status, Imported and Failed
        // included, is left out.
        return await _context.MobileImportJobs
            .Where(j => j.Status == MobileImportJobStatus.ImportingCustomer
                     || j.Status == MobileImportJobStatus.ImportingRecord
                     || j.Status == MobileImportJobStatus.DeletingRemoteFiles)
            .OrderBy(j => j.CreatedAt)
            .ToListAsync();
    }

    public async Task<IReadOnlyList<MobileImportJob>> GetUnsettledAsync()
    {
        // For example, an Imported job whose CloudPublishPending is still set is returned. A
        // Failed job with no pending publish and no outstanding purge is not.
        return await _context.MobileImportJobs
            .Where(j => (j.Status != MobileImportJobStatus.Imported
                         && j.Status != MobileImportJobStatus.Failed)
                     || j.CloudPublishPending != null
                     // v0.9.46: 완료/실패 상태라도 purge 가 필요하지만 아직 수행되지 않은
                     // 잔재(PendingPurgeRequired=1, PendingPurgedAt=null)는 unsettled 에 포함해
                     // reconciler 가 재시도할 수 있게 한다.
                     || (j.PendingPurgeRequired == 1 && j.PendingPurgedAt == null))
            .OrderBy(j => j.CreatedAt)
            .ToListAsync();
    }

    // v0.9.46: reconciler 가 폐기 jobs 만 골라 정리하도록 살아있는 CaptureId 집합 노출.
    // List 로 받은 뒤 동기 변환으로 HashSet 생성.
    public async Task<IReadOnlySet<string>> GetLiveCaptureIdsAsync()
    {
        // Only the CaptureId column is loaded, not whole entities. The set compares
        // case-sensitively, so two ids that differ only in case count as different.
        var ids = await _context.MobileImportJobs
            .Select(j => j.CaptureId)
            .ToListAsync();
        return ids.ToHashSet(StringComparer.Ordinal);
    }

    // SQLite 에러코드 1555(PK)/2067(UNIQUE) 확인 — 메시지 문자열 매칭 대신 정밀 판별.
    private const int SqliteConstraintPrimaryKey = 1555;
    private const int SqliteConstraintUnique = 2067;

    private static bool IsUniqueViolation(DbUpdateException ex)
    {
        // If the inner exception is not a SqliteException, this returns false and the original
        // DbUpdateException propagates.
        return ex.InnerException is SqliteException se
            && (se.SqliteExtendedErrorCode == SqliteConstraintPrimaryKey
                || se.SqliteExtendedErrorCode == SqliteConstraintUnique);
    }
}
