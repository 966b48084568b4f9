/*
 * Publishes an import job's status to the shared status store and keeps the job's cloud fields in
 * step with what was committed. Publish sends the job's current revision and adopts the returned
 * revision on success. On a revision conflict it re-reads the file and retries once. A failure
 * leaves the status pending and raises FailureCount, while PublishTransient undoes both for
 * in-progress statuses.
 */
using AI_CRM.Core.Domain.Entities;
using AI_CRM.Core.Interfaces.MobileInbox;
using AI_CRM.Core.MobileInbox;

namespace AI_CRM.Services.MobileInbox;

/// <summary>
/// Shared job-status publication policy for <see cref="MobileInboxSweepService"/> and
/// <see cref="MobileCaptureImporter"/>.  Every status file write carries the job's last-read
/// revision and advances it only on a successful commit.
/// </summary>
internal sealed class JobStatusPublisher
{
    private readonly ICaptureStatusStore _statusStore;

    internal JobStatusPublisher(ICaptureStatusStore statusStore)
    {
        _statusStore = statusStore;
    }

    /// <summary>
    /// Counts failed publishes; PublishTransient removes its own increments again.
    /// </summary>
    internal int FailureCount { get; private set; }

    internal bool Publish(
        MobileImportJob job,
        MobileCaptureStatus status,
        bool retryable = false,
        string? message = null,
        int? customerCount = null,
        DateTimeOffset? retryAfter = null,
        bool retried = false)
    {
        var outcome = _statusStore.Publish(new CaptureStatusPublishRequest(
            job.DeviceUuid,
            job.CaptureId,
            status,
            job.CloudRevision,
            customerCount,
            retryable,
            retryAfter,
            message));

        // AlreadyAtOrAhead is treated like a write, so the job adopts the status and clears its
        // pending marker.
        if (outcome.Result is CaptureStatusWriteResult.Written or CaptureStatusWriteResult.AlreadyAtOrAhead)
        {
            job.CloudStatus = MobileCaptureStatusWire.ToWire(status);
            if (outcome.Revision is { } revision)
                job.CloudRevision = revision;
            job.CloudPublishPending = null;
            return true;
        }

        if (outcome.Result == CaptureStatusWriteResult.RevisionConflict)
        {
            // Another writer moved the file.  Adopt its revision and republish once.
            var current = _statusStore.Read(job.DeviceUuid, job.CaptureId);
            // The revision becomes null when the re-read fails, so the retry sends no revision.
            job.CloudRevision = current is { Result: CaptureStatusReadResult.Success, Document: { } doc }
                ? doc.Revision
                : null;

            // The retried call's result is returned directly, so a second failure is counted once,
            // inside that call.
            if (!retried)
                return Publish(job, status, retryable, message, customerCount, retryAfter, retried: true);
        }

        // Publish failed: keep the status pending for a later attempt.
        job.CloudPublishPending = MobileCaptureStatusWire.ToWire(status);
        FailureCount++;
        return false;
    }

    /// <summary>
    /// Publishes a transient "in progress" status.  On failure the previous pending marker is restored
    /// and the failure is not counted.
    /// </summary>
    internal void PublishTransient(MobileImportJob job, MobileCaptureStatus status)
    {
        var previousPending = job.CloudPublishPending;
        if (!Publish(job, status))
        {
            // Example: with pending "x" before, a failed transient publish sets pending to its own
            // status and raises FailureCount by one; these lines put back "x" and lower the count
            // again.
            job.CloudPublishPending = previousPending;
            FailureCount--;
        }
    }
}
