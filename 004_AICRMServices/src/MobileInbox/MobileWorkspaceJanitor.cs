/*
 * Deletes per-capture workspace directories whose import job no longer needs them. SweepAsync
 * lists the workspace root and skips any name that is not a UUIDv7. It then looks up the job by
 * that name and deletes the directory when ShouldDelete agrees. A single clock reading is used for
 * the whole pass.
 */
using AI_CRM.Core.Domain.Entities;
using AI_CRM.Core.Domain.Enums;
using AI_CRM.Core.Interfaces;
using AI_CRM.Core.Interfaces.MobileInbox;
using AI_CRM.Core.MobileInbox.Import;
using AI_CRM.Core.MobileInbox.Validation;

namespace AI_CRM.Services.MobileInbox;

/// <summary>
/// Removes capture workspace directories: one with no job row at all, one whose job
/// is terminal, and one whose job has outlived the grace period since it was created.
/// </summary>
public sealed class MobileWorkspaceJanitor
{
    /// <summary>
    /// How long the workspace copy of an unfinished job is kept after the job was created.
    /// </summary>
    public static readonly TimeSpan OrphanGracePeriod = TimeSpan.FromDays(7);

    private readonly IMobileWorkspaceFileSystem _workspace;
    private readonly IMobileImportJobRepository _jobs;
    private readonly TimeProvider _time;

    /// <summary>Initializes the janitor.</summary>
    public MobileWorkspaceJanitor(
        IMobileWorkspaceFileSystem workspace,
        IMobileImportJobRepository jobs,
        TimeProvider time)
    {
        _workspace = workspace;
        _jobs = jobs;
        _time = time;
    }

    /// <summary>Runs one sweep and returns how many capture directories were removed.</summary>
    public async Task<int> SweepAsync(CancellationToken cancellationToken = default)
    {
        // A missing workspace root means there is nothing to clean, and the sweep returns zero.
        if (!_workspace.DirectoryExists(_workspace.WorkspaceRoot))
        {
            return 0;
        }

        // Read once so every directory in this pass is judged against the same moment.
        var now = _time.GetUtcNow();
        var removed = 0;
        var directories = _workspace.GetDirectoryNames(_workspace.WorkspaceRoot);

        foreach (var name in directories)
        {
            cancellationToken.ThrowIfCancellationRequested();

            // Only UUIDv7 capture directories are handled; anything else is left alone.
            if (!MobileIdentifier.IsValidUuidV7(name))
            {
                continue;
            }

            // The directory name doubles as the capture ID used to find the job row.
            var job = await _jobs.GetAsync(name).ConfigureAwait(false);
            if (!ShouldDelete(job, now))
            {
                continue;
            }

            // The count goes up for every directory passed to DeleteDirectory.
            _workspace.DeleteDirectory(Path.Combine(_workspace.WorkspaceRoot, name));
            removed++;
        }

        return removed;
    }

    private static bool ShouldDelete(MobileImportJob? job, DateTimeOffset now)
    {
        // No job row: nothing will ever read this copy again.
        if (job is null)
        {
            return true;
        }

        if (MobileImportLedgerPolicy.IsTerminal(job.Status))
        {
            return true;
        }

        // A non-terminal job also loses its copy after the grace period. For example, a job
        // created on day 0 has its copy deleted by the first sweep on or after day 7.
        var created = new DateTimeOffset(DateTime.SpecifyKind(job.CreatedAt, DateTimeKind.Utc));
        return now - created >= OrphanGracePeriod;
    }
}
