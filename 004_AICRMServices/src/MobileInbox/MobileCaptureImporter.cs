/*
 * Takes a received capture the rest of the way: reads the card through the scan service, creates
 * the customer, tells the phone "imported" and removes the capture from pending. The sidecar's
 * hints, and which image is the front, are put on the job the first time, so passes that get no
 * document carry on from the job alone. The scan carries the capture id as idempotency key and
 * its result is saved before the customer is created, so a retry never reads the card twice. A
 * full quota parks the job (PendingNativeStatus, advanced by the healing pass) until an hour has
 * passed; other failures retry a minute apart up to MaxScanAttempts, then fail as scan_failed.
 */
using AI_CRM.Core.Domain.Entities;
using AI_CRM.Core.Domain.Enums;
using AI_CRM.Core.Exceptions;
using AI_CRM.Core.Interfaces;
using AI_CRM.Core.Interfaces.MobileInbox;
using AI_CRM.Core.MobileInbox;
using AI_CRM.Core.MobileInbox.Documents;
using AI_CRM.Core.MobileInbox.Import;

namespace AI_CRM.Services.MobileInbox;

/// <summary>Imports verified mobile captures as customers. One instance per sweep (scoped).</summary>
public sealed class MobileCaptureImporter : IMobileCaptureImporter
{
    private readonly IMobileImportJobRepository _jobs;
    private readonly IMobileWorkspaceFileSystem _workspace;
    private readonly ICardScanService _scan;
    private readonly IMobileCardPersister _persister;
    private readonly IPendingPurger _purger;
    private readonly JobStatusPublisher _publisher;
    private readonly TimeProvider _time;

    public MobileCaptureImporter(
        IMobileImportJobRepository jobs,
        ICaptureStatusStore statusStore,
        IMobileWorkspaceFileSystem workspace,
        ICardScanService scan,
        IMobileCardPersister persister,
        IPendingPurger purger,
        TimeProvider time)
    {
        _jobs = jobs;
        _workspace = workspace;
        _scan = scan;
        _persister = persister;
        _purger = purger;
        _publisher = new JobStatusPublisher(statusStore);
        _time = time;
    }

    /// <inheritdoc />
    public int StatusPublishFailureCount => _publisher.FailureCount;

    /// <inheritdoc />
    public int PendingPurgedCount { get; private set; }

    /// <inheritdoc />
    public async Task<MobileImportStep> AdvanceAsync(MobileImportJob job, BoundMobileDevice device, SidecarDocument? document, CancellationToken ct)
    {
        var now = _time.GetUtcNow();
        if (document is not null)
        {
            job.AnalysisJson = MobileAnalysisEnvelope.FromSidecar(document.Hints, document.Batch, document.CapturedAt.UtcDateTime).ToJson();
            job.PendingFileNames = PendingFileNameList.ToJson(document.Sides.OrderBy(s => s.Side).Select(s => s.FileName));
        }

        if (job.RetryAfter is { } retryAfter && now.UtcDateTime < retryAfter)
        {
            await _jobs.UpdateAsync(job).ConfigureAwait(false);
            return MobileImportStep.NotDue;
        }

        var envelope = MobileAnalysisEnvelope.TryParse(job.AnalysisJson);
        var names = PendingFileNameList.Parse(job.PendingFileNames);
        var folder = Path.Combine(_workspace.WorkspaceRoot, job.CaptureId);
        if (envelope is null || names.Count == 0 || !_workspace.DirectoryExists(folder))
        {
            // Nothing to read from: drop the received mark so the next sweep verifies and copies
            // the capture again.
            job.CloudStatus = null;
            job.Status = MobileImportJobStatus.Received;
            await _jobs.UpdateAsync(job).ConfigureAwait(false);
            return MobileImportStep.WorkCopyMissing;
        }

        var front = Path.Combine(folder, names[0]);
        var back = names.Count > 1 ? Path.Combine(folder, names[1]) : null;
        try
        {
            if (envelope.Card is null)
            {
                var card = back is null
                    ? await _scan.AnalyzeBusinessCardForImportAsync(front, job.CaptureId).ConfigureAwait(false)
                    : await _scan.AnalyzeBusinessCardBothSidesForImportAsync(front, back, job.CaptureId).ConfigureAwait(false);
                envelope = envelope.WithCard(card ?? throw new InvalidOperationException("名刺を読み取れませんでした。"));
                job.AnalysisJson = envelope.ToJson();
                job.Status = MobileImportJobStatus.ImportingCustomer;
                await _jobs.UpdateAsync(job).ConfigureAwait(false);
            }

            await _persister.PersistAsync(job.CaptureId, envelope, front, back).ConfigureAwait(false);
        }
        catch (ScanLimitReachedException)
        {
            job.Status = MobileImportJobStatus.PendingNativeStatus;
            job.ErrorCode = MobileImportErrorCodes.QuotaExceeded;
            var retryAt = now + MobileImportPolicy.QuotaRetryDelay;
            job.RetryAfter = retryAt.UtcDateTime;
            _publisher.Publish(job, MobileCaptureStatus.WaitingForQuotaReset, retryable: true,
                message: MobileImportStatusMap.MessageFor(job.ErrorCode), retryAfter: retryAt);
            await _jobs.UpdateAsync(job).ConfigureAwait(false);
            return MobileImportStep.QuotaExceeded;
        }
        catch (ScanInProgressException exception)
        {
            job.RetryAfter = (now + (exception.RetryAfter ?? MobileImportPolicy.ScanConflictDelay)).UtcDateTime;
            await _jobs.UpdateAsync(job).ConfigureAwait(false);
            return MobileImportStep.ScanInProgress;
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            if (++job.ScanAttempts < MobileImportPolicy.MaxScanAttempts)
            {
                job.RetryAfter = (now + MobileImportPolicy.ScanRetryDelay).UtcDateTime;
                await _jobs.UpdateAsync(job).ConfigureAwait(false);
                return MobileImportStep.ScanRetry;
            }

            Finish(job, MobileImportJobStatus.Failed, MobileImportErrorCodes.ScanFailed, MobileCaptureStatus.ScanFailed, now);
            await _jobs.UpdateAsync(job).ConfigureAwait(false);
            _publisher.Publish(job, MobileCaptureStatus.ScanFailed, retryable: true,
                message: MobileImportStatusMap.MessageFor(job.ErrorCode));
            await _jobs.UpdateAsync(job).ConfigureAwait(false);
            return MobileImportStep.ScanFailed;
        }

        Finish(job, MobileImportJobStatus.Imported, null, MobileCaptureStatus.Imported, now);
        job.PendingPurgeRequired = 1;
        await _jobs.UpdateAsync(job).ConfigureAwait(false);
        _publisher.Publish(job, MobileCaptureStatus.Imported, customerCount: 1);
        Purge(job, device);
        await _jobs.UpdateAsync(job).ConfigureAwait(false);
        return MobileImportStep.Imported;
    }

    /// <summary>Retries a status the phone has not been told yet, then purges pending when the ledger allows.</summary>
    public async Task ReconcileAsync(MobileImportJob job, BoundMobileDevice device, CancellationToken ct)
    {
        if (job.CloudPublishPending is { } pending && MobileCaptureStatusWire.TryParse(pending, out var status))
        {
            _publisher.Publish(job, status, MobileImportStatusMap.IsRetryable(status),
                MobileImportStatusMap.MessageFor(job.ErrorCode));
        }

        Purge(job, device);
        await _jobs.UpdateAsync(job).ConfigureAwait(false);
    }

    /// <summary>Ends the job and marks the status the phone must be told, saved before it is published.</summary>
    private static void Finish(MobileImportJob job, MobileImportJobStatus status, string? errorCode, MobileCaptureStatus published, DateTimeOffset now)
    {
        job.Status = status;
        job.ErrorCode = errorCode;
        job.RetryAfter = null;
        job.CompletedAt = now.UtcDateTime;
        job.CloudPublishPending = MobileCaptureStatusWire.ToWire(published);
    }

    private void Purge(MobileImportJob job, BoundMobileDevice device)
    {
        if (MobileImportLedgerPolicy.ShouldPurgePending(job) && _purger.TryPurge(job, device))
        {
            job.PendingPurgedAt = _time.GetUtcNow().UtcDateTime;
            PendingPurgedCount++;
        }
    }
}
