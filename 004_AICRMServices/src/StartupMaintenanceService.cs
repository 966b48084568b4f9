/*
 * The upkeep the start-up and exit sequence run around the database. ApplyPendingRestore swaps in a
 * backup that the settings screen staged as pending_restore.db beside aicrm.db (before anything
 * opens the database; stale -wal/-shm files of the old database go with it). PrepareDatabaseAsync
 * copies aicrm.db to aicrm_v1_backup_<time>.db when asked and migrations are pending, applies the
 * migrations and fills missing normalized tag names. SendQueuedEmailsAsync hands the mail queue
 * to EmailSendService, and CleanTempFolders removes the PDF page and crop preview files left in
 * %TEMP%/AI-CRM. The database file is the one the context's connection names.
 */
using AI_CRM.Core.Interfaces;
using AI_CRM.Data;
using Microsoft.EntityFrameworkCore;

namespace AI_CRM.Services;

/// <summary>起動時・終了時の保守処理（復元の差し替え、マイグレーション、送信待ちメール、一時フォルダ掃除）。</summary>
public class StartupMaintenanceService : IStartupMaintenanceService
{
    private readonly AppDbContext _db;
    private readonly ITagRepository _tags;
    private readonly IEmailSendService _emailSend;

    public StartupMaintenanceService(AppDbContext db, ITagRepository tags, IEmailSendService emailSend)
    {
        _db = db;
        _tags = tags;
        _emailSend = emailSend;
    }

    private string DbPath => Path.GetFullPath(_db.Database.GetDbConnection().DataSource);

    public bool ApplyPendingRestore()
    {
        var dbPath = DbPath;
        var pending = Path.Combine(Path.GetDirectoryName(dbPath)!, "pending_restore.db");
        if (!File.Exists(pending)) return false;

        foreach (var side in new[] { dbPath + "-wal", dbPath + "-shm" })
            File.Delete(side);
        File.Move(pending, dbPath, overwrite: true);
        return true;
    }

    public async Task PrepareDatabaseAsync(bool createV1Backup)
    {
        var dbPath = DbPath;
        if (createV1Backup && File.Exists(dbPath) && (await _db.Database.GetPendingMigrationsAsync()).Any())
        {
            File.Copy(dbPath, Path.Combine(Path.GetDirectoryName(dbPath)!, $"aicrm_v1_backup_{DateTime.Now:yyyyMMdd_HHmmss}.db"), true);
        }

        await _db.Database.MigrateAsync();
        await _tags.EnsureNormalizedNamesAsync();
    }

    public Task<int> SendQueuedEmailsAsync(CancellationToken ct) =>
        _emailSend is EmailSendService sender ? sender.SendQueuedAsync(ct) : Task.FromResult(0);

    public void CleanTempFolders()
    {
        foreach (var name in new[] { "pdf-pages", "previews" })
        {
            var dir = Path.Combine(Path.GetTempPath(), "AI-CRM", name);
            try
            {
                if (Directory.Exists(dir)) Directory.Delete(dir, recursive: true);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // 使用中のファイルは次回の起動で消す。
            }
        }
    }
}
