/*
 * Runs one pass over every bound device's pending captures and moves each capture's durable import
 * job forward. SweepOnceAsync gets the bound devices from the scanner. In live mode it first lets
 * the janitor clear workspace folders and re-enters unsettled jobs through ReconcileAsync, then
 * lists and processes each device's candidates. For each candidate the job row is loaded or
 * inserted, the verifier's verdict picks a branch, and the job is saved before its status is
 * published or the importer advances it. Every branch adds to one Tally, which becomes the
 * returned report.
 */
using AI_CRM.Core.Domain.Entities;
using AI_CRM.Core.Domain.Enums;
using AI_CRM.Core.Interfaces;
using AI_CRM.Core.Interfaces.MobileInbox;
using AI_CRM.Core.MobileInbox;
using AI_CRM.Core.MobileInbox.Documents;
using AI_CRM.Core.MobileInbox.Import;
using AI_CRM.Core.MobileInbox.Validation;
using AI_CRM.Core.MobileInbox.Verification;

namespace AI_CRM.Services.MobileInbox;

/// <summary>
/// Orchestrates sweeps of the shared mobile inbox. The scanner observes, the lister
/// finds candidates, the verifier decides, and every durable consequence is recorded
/// here: the workspace copy first, then the job, then the status file, then intake.
/// A dry run skips workspace cleanup and the healing pass.
/// </summary>
public sealed class MobileInboxSweepService : IMobileInboxSweepService
{
    private readonly IMobileInboxScanner _scanner;
    private readonly ICaptureCandidateLister _lister;
    private readonly ICaptureVerifier _verifier;
    private readonly IMobileImportWorkspace _workspace;
    private readonly IMobileImportJobRepository _jobs;
    private readonly IMobileCaptureImporter _importer;
    /// <summary>
    /// Built here rather than injected, from the same job repository and clock, so the janitor's
    /// age checks and this service's timestamps use one time source.
    /// </summary>
    private readonly MobileWorkspaceJanitor _janitor;
    /// <summary>
    /// The publisher's FailureCount is added to the importer's count to give the report's
    /// publish-failure total.
    /// </summary>
    private readonly JobStatusPublisher _publisher;
    private readonly TimeProvider _time;

    /// <summary>Initializes the orchestrator.</summary>
    public MobileInboxSweepService(
        IMobileInboxScanner scanner,
        ICaptureCandidateLister lister,
        ICaptureVerifier verifier,
        IMobileImportWorkspace workspace,
        IMobileWorkspaceFileSystem workspaceFiles,
        ICaptureStatusStore statusStore,
        IMobileImportJobRepository jobs,
        IMobileCaptureImporter importer,
        TimeProvider time)
    {
        _scanner = scanner;
        _lister = lister;
        _verifier = verifier;
        _workspace = workspace;
        _jobs = jobs;
        _importer = importer;
        _janitor = new MobileWorkspaceJanitor(workspaceFiles, jobs, time);
        _publisher = new JobStatusPublisher(statusStore);
        _time = time;
    }

    /// <inheritdoc />
    public async Task<Core.MobileInbox.Verification.SweepReport> SweepOnceAsync(
        MobileInboxSweepMode mode = MobileInboxSweepMode.Full,
        CancellationToken cancellationToken = default)
    {
        // A dry run still lists, verifies, copies to the workspace and records received jobs. It
        // skips only the janitor, the healing pass and the importer's advance step for newly
        // verified captures.
        var dryRun = mode == MobileInboxSweepMode.DryRunStopAtReceived;

        var survey = await _scanner.GetDevicesAsync(cancellationToken).ConfigureAwait(false);
        // When the inbox is not configured, the sweep returns before any job row is read or
        // written.
        if (!survey.IsConfigured)
        {
            return Core.MobileInbox.Verification.SweepReport.NotConfigured;
        }

        var tally = new Tally();
        // Keyed by device UUID with ordinal comparison, so the healing pass matches a job's
        // DeviceUuid case-sensitively. ToDictionary throws if Bound holds the same UUID twice.
        var bound = survey.Bound.ToDictionary(d => d.DeviceUuid, StringComparer.Ordinal);

        if (!dryRun)
        {
            // The janitor runs before both passes, so it judges jobs in the state the previous
            // sweep left them in.
            await _janitor.SweepAsync(cancellationToken).ConfigureAwait(false);
            await ReconcileAsync(bound, tally, cancellationToken).ConfigureAwait(false);
        }

        foreach (var device in survey.Bound)
        {
            // Cancellation is checked between devices and between candidates, so a cancelled sweep
            // stops before the next capture and throws instead of returning a partial report.
            cancellationToken.ThrowIfCancellationRequested();
            var candidates = await _lister.ListCandidatesAsync(device, cancellationToken).ConfigureAwait(false);
            foreach (var candidate in candidates)
            {
                cancellationToken.ThrowIfCancellationRequested();
                tally.Candidates++;
                await ProcessAsync(device, candidate, tally, dryRun, cancellationToken).ConfigureAwait(false);
            }
        }

        // Completed work is reported with the bound-device count, publish failures from both this
        // service's publisher and the importer, and the importer's purge count.
        return tally.ToReport(
            survey.Bound.Count,
            _publisher.FailureCount + _importer.StatusPublishFailureCount,
            _importer.PendingPurgedCount);
    }

    /// <summary>
    /// Healing pass: re-enters the ledger for unsettled jobs of bound devices, so a
    /// quiet device does not leave a job waiting forever.
    /// </summary>
    private async Task ReconcileAsync(
        IReadOnlyDictionary<string, BoundMobileDevice> bound,
        Tally tally,
        CancellationToken cancellationToken)
    {
        // The checks below run in a fixed order: unbound, still awaiting verification, held for
        // schema, terminal, and finally advance.
        var unsettled = await _jobs.GetUnsettledAsync().ConfigureAwait(false);
        foreach (var job in unsettled)
        {
            cancellationToken.ThrowIfCancellationRequested();

            // An unbound imported job cannot move the ledger; it stays held.
            if (!bound.TryGetValue(job.DeviceUuid, out var device))
            {
                continue;
            }

            // Jobs still awaiting verification are left to the candidate pass.
            if (job.Status
                is MobileImportJobStatus.Received
                or MobileImportJobStatus.Processing)
            {
                continue;
            }

            // Held jobs are tried before the terminal check. Only an ErrorCode of exactly
            // unsupported_schema routes a job here, so an expired job, whose code differs, falls
            // to the terminal branch on later sweeps.
            if (await TryResumeUnsupportedSchemaAsync(job, device, tally, cancellationToken)
                .ConfigureAwait(false))
            {
                continue;
            }

            if (MobileImportLedgerPolicy.IsTerminal(job.Status))
            {
                // Terminal jobs get the importer's ReconcileAsync instead of a new step and add
                // nothing to the tally.
                await _importer.ReconcileAsync(job, device, cancellationToken).ConfigureAwait(false);
                continue;
            }

            // Other non-terminal jobs are advanced with no parsed document (null), and the step is
            // counted just as a candidate's step would be.
            var step = await _importer.AdvanceAsync(job, device, null, cancellationToken)
                .ConfigureAwait(false);
            tally.Add(step);
        }
    }

    /// <summary>
    /// Returns false only when the job is not held for an unsupported schema. Every held job is
    /// consumed here: it expires, waits, stays held, or resumes.
    /// </summary>
    private async Task<bool> TryResumeUnsupportedSchemaAsync(
        MobileImportJob job,
        BoundMobileDevice device,
        Tally tally,
        CancellationToken cancellationToken)
    {
        if (!string.Equals(
                job.ErrorCode,
                "unsupported_schema",
                StringComparison.Ordinal))
        {
            return false;
        }

        var now = _time.GetUtcNow();
        // Stored times are treated as UTC via SpecifyKind, so no local offset is applied when they
        // are compared with the clock.
        var created = new DateTimeOffset(DateTime.SpecifyKind(job.CreatedAt, DateTimeKind.Utc));
        // Expiry is measured from job creation, not from the last recheck, so repeated rechecks
        // never extend the retention window.
        if (now - created >= MobileImportPolicy.UnsupportedSchemaRetention)
        {
            job.Status = MobileImportJobStatus.Failed;
            job.ErrorCode = "unsupported_schema_expired";
            job.CompletedAt = now.UtcDateTime;
            job.RetryAfter = null;
            // The expired job is flagged for a pending purge and a verification_failed publish, then
            // saved before the importer reconciles it, so the importer works from the persisted state.
            job.PendingPurgeRequired = 1;
            job.CloudPublishPending = MobileCaptureStatusWire.ToWire(MobileCaptureStatus.VerificationFailed);
            await _jobs.UpdateAsync(job).ConfigureAwait(false);
            await _importer.ReconcileAsync(job, device, cancellationToken).ConfigureAwait(false);
            tally.SchemaExpired++;
            return true;
        }

        // Before RetryAfter has passed, the job is skipped without saving or counting anything.
        if (job.RetryAfter is { } retryAfter
            && now < new DateTimeOffset(DateTime.SpecifyKind(retryAfter, DateTimeKind.Utc)))
        {
            return true;
        }

        // No lister output exists for this job in the healing pass, so the candidate is rebuilt
        // from the bound device's pending folder, with the sidecar named {CaptureId}.json.
        var candidate = new CaptureCandidate(
            device.DeviceUuid,
            job.CaptureId,
            device.PendingFolderPath,
            Path.Combine(device.PendingFolderPath, job.CaptureId + ".json"));
        // The stored first-seen sizes and time let the verifier compare against the earlier sample
        // instead of starting fresh.
        var snapshot = new CaptureStabilitySnapshot(
            job.FirstSeenSizes, ToOffset(job.FirstSeenAt));

        var verification = await _verifier.VerifyAsync(candidate, snapshot, cancellationToken)
            .ConfigureAwait(false);
        // An Unsupported verdict, or a NotYet caused by an invalid schema, keeps the hold and
        // pushes RetryAfter one recheck interval past now. Any other verdict, including a NotYet
        // for another reason, resumes the job.
        if (verification is CaptureVerification.Unsupported
            or CaptureVerification.NotYet
            {
                Reason: NotYetReason.SidecarUnreadable
            })
        {
            job.RetryAfter = (now + MobileImportPolicy.UnsupportedSchemaRecheckInterval).UtcDateTime;
            await _jobs.UpdateAsync(job).ConfigureAwait(false);
            return true;
        }

        // A resumed job goes back to Received. ReconcileAsync skips Received jobs, so the next
        // candidate pass verifies it afresh, with a verification window counted from now.
        job.Status = MobileImportJobStatus.Received;
        job.CreatedAt = now.UtcDateTime;
        job.ErrorCode = null;
        job.RetryAfter = null;
        job.CompletedAt = null;
        await _jobs.UpdateAsync(job).ConfigureAwait(false);
        tally.SchemaResumed++;
        return true;
    }

    /// <summary>Verifies one candidate and runs the ledger: received, import, or reject.</summary>
    private async Task ProcessAsync(
        BoundMobileDevice device,
        CaptureCandidate candidate,
        Tally tally,
        bool dryRun,
        CancellationToken cancellationToken)
    {
        // A null job means the insert was lost and the reread found no row. The candidate is then
        // skipped for this sweep.
        var job = await LoadOrCreateJobAsync(candidate).ConfigureAwait(false);
        if (job is null)
        {
            return;
        }

        if (MobileImportLedgerPolicy.IsTerminal(job.Status))
        {
            return;
        }

        // Jobs already past verification are only counted here.
        if (job.Status is MobileImportJobStatus.PendingCloudPublish
            or MobileImportJobStatus.PendingNativeStatus
            or MobileImportJobStatus.UnsupportedSchema)
        {
            tally.AlreadyReceived++;
            return;
        }

        // When CloudStatus already reads Received, the capture was verified in an earlier sweep.
        // It is counted as already received and handed straight to the importer without being
        // verified again.
        if (string.Equals(
                job.CloudStatus,
                MobileCaptureStatusWire.ToWire(MobileCaptureStatus.Received),
                StringComparison.Ordinal))
        {
            tally.AlreadyReceived++;
            var step = await _importer.AdvanceAsync(job, device, null, cancellationToken)
                .ConfigureAwait(false);
            tally.Add(step);
            return;
        }

        // The status is set in memory only. It reaches storage when a later branch saves the job.
        job.Status = MobileImportJobStatus.Processing;
        // The stored first-seen sample lets the verifier compare sizes across sweeps to decide
        // whether the capture is stable.
        var verification = await _verifier.VerifyAsync(candidate, new CaptureStabilitySnapshot(
                job.FirstSeenSizes, ToOffset(job.FirstSeenAt)), cancellationToken)
            .ConfigureAwait(false);

        switch (verification)
        {
            case CaptureVerification.Complete complete:
                await HandleCompleteAsync(device, candidate, job, complete, tally, dryRun, cancellationToken)
                    .ConfigureAwait(false);
                return;

            case CaptureVerification.NotYet notYet:
                // HandlePending only changes the job in memory. The break leads to the shared save
                // below, which persists the new sample or the timeout failure.
                HandlePending(job, notYet, tally);
                break;

            case CaptureVerification.Rejected rejected:
                // Declared names are stored before termination so the later purge knows which
                // pending files to delete. An empty or missing list keeps the earlier value.
                if (rejected.DeclaredFileNames is { Count: > 0 } declaredNames)
                {
                    job.PendingFileNames = PendingFileNameList.ToJson(declaredNames);
                }

                // A rejected job requests a pending purge and is saved with its publish pending
                // before the publish and the importer's reconcile run.
                Terminate(job, "rejected", purgePending: true);
                job.CloudPublishPending = MobileCaptureStatusWire.ToWire(MobileCaptureStatus.Rejected);
                await _jobs.UpdateAsync(job).ConfigureAwait(false);
                _publisher.Publish(job, MobileCaptureStatus.Rejected, retryable: false,
                    message: RejectionMessages.ForUser(rejected.Reason));
                await _importer.ReconcileAsync(job, device, cancellationToken).ConfigureAwait(false);
                tally.Rejected++;
                return;

            case CaptureVerification.Unsupported unsupported:
                // Unsupported captures are held, not failed, so the healing pass can recheck them
                // after RetryAfter.
                HoldForUnsupportedSchema(job);
                _publisher.Publish(job, MobileCaptureStatus.UnsupportedSchema, retryable: true);
                tally.UnsupportedSchema++;
                break;
        }

        // This single save covers the NotYet and Unsupported branches. The other branches save the
        // job themselves and return.
        await _jobs.UpdateAsync(job).ConfigureAwait(false);
    }

    private async Task HandleCompleteAsync(
        BoundMobileDevice device,
        CaptureCandidate candidate,
        MobileImportJob job,
        CaptureVerification.Complete complete,
        Tally tally,
        bool dryRun,
        CancellationToken cancellationToken)
    {
        // Copy first, always, including dry-run: received means the workspace has it.
        var materialize = await _workspace
            .MaterializeAsync(candidate.CaptureId, complete.Files, cancellationToken).ConfigureAwait(false);
        // A failed copy leaves the job non-terminal and counts it as pending under the copy's
        // reason, or WorkspaceCopyFailed when none is given. A later sweep tries again.
        if (!materialize.Succeeded)
        {
            tally.AddPending(materialize.Reason ?? NotYetReason.WorkspaceCopyFailed);
            await _jobs.UpdateAsync(job).ConfigureAwait(false);
            return;
        }

        // The pending file names come from the document's sides, so a later purge deletes exactly
        // the files this capture declared.
        job.PendingFileNames = PendingFileNameList.ToJson(complete.Document.Sides.Select(s => s.FileName));
        await _jobs.UpdateAsync(job).ConfigureAwait(false);

        // If the Received publish fails, the job is saved and left for a later sweep, neither
        // counted as received nor advanced.
        if (!_publisher.Publish(job, MobileCaptureStatus.Received, retryable: false))
        {
            await _jobs.UpdateAsync(job).ConfigureAwait(false);
            return;
        }

        tally.Received++;
        await _jobs.UpdateAsync(job).ConfigureAwait(false);

        // A dry run stops once the capture is copied and recorded as received.
        if (dryRun)
        {
            return;
        }

        // In live runs the parsed document is passed on, unlike the healing pass and the
        // already-received path, which pass null.
        var step = await _importer.AdvanceAsync(job, device, complete.Document, cancellationToken)
            .ConfigureAwait(false);
        tally.Add(step);
    }

    /// <summary>Records a pending-but-holding verdict and terminates past the timeout.</summary>
    private void HandlePending(MobileImportJob job, CaptureVerification.NotYet notYet, Tally tally)
    {
        // A fresh observation replaces the stored sample and restarts its timestamp. Without one,
        // the old sample stays for the next comparison.
        if (notYet.ObservationToPersist is { } observation)
        {
            job.FirstSeenSizes = observation;
            job.FirstSeenAt = _time.GetUtcNow().UtcDateTime;
        }

        // The timeout runs from job creation, so repeated NotYet verdicts cannot keep a capture
        // pending past it. The first sweep at or after the timeout fails the job.
        var age = _time.GetUtcNow()
            - new DateTimeOffset(DateTime.SpecifyKind(job.CreatedAt, DateTimeKind.Utc));
        if (age >= MobileInboxVerificationPolicy.VerificationTimeout)
        {
            // A timed-out job keeps its pending files (purgePending false), unlike a rejected one.
            Terminate(job, "verification_failed", purgePending: false);
            _publisher.Publish(job, MobileCaptureStatus.VerificationFailed, retryable: true);
            tally.VerificationFailed++;
            return;
        }

        tally.AddPending(notYet.Reason);
    }

    /// <summary>
    /// Sets the failed state in memory only; every caller saves the job afterwards.
    /// </summary>
    private void Terminate(MobileImportJob job, string errorCode, bool purgePending)
    {
        job.Status = MobileImportJobStatus.Failed;
        job.ErrorCode = errorCode;
        job.CompletedAt = _time.GetUtcNow().UtcDateTime;
        job.PendingPurgeRequired = purgePending ? 1 : 0;
    }

    /// <summary>
    /// Changes the job in memory only; the caller saves it. The hold never asks for a purge, and
    /// the first recheck is one interval from now.
    /// </summary>
    private void HoldForUnsupportedSchema(MobileImportJob job)
    {
        job.Status = MobileImportJobStatus.UnsupportedSchema;
        job.ErrorCode = "unsupported_schema";
        job.PendingPurgeRequired = 0;
        job.RetryAfter = (_time.GetUtcNow() + MobileImportPolicy.UnsupportedSchemaRecheckInterval).UtcDateTime;
    }

    /// <summary>Loads the durable job, or creates the received row on first sight.</summary>
    private async Task<MobileImportJob?> LoadOrCreateJobAsync(CaptureCandidate candidate)
    {
        var existing = await _jobs.GetAsync(candidate.CaptureId).ConfigureAwait(false);
        if (existing is not null)
        {
            return existing;
        }

        // A new row starts as Received with only its identity and CreatedAt set. The first-seen
        // fields stay empty until the verifier returns an observation.
        var created = new MobileImportJob
        {
            CaptureId = candidate.CaptureId,
            DeviceUuid = candidate.DeviceUuid,
            Status = MobileImportJobStatus.Received,
            CreatedAt = _time.GetUtcNow().UtcDateTime,
        };

        // Losing the insert race is common and healthy: the winner's row carries the
        // prior sample and attempt history, so it is adopted rather than reset.
        if (await _jobs.TryInsertProcessingAsync(created).ConfigureAwait(false))
        {
            return created;
        }

        return await _jobs.GetAsync(candidate.CaptureId).ConfigureAwait(false);
    }

    /// <summary>
    /// Turns stored nullable times into UTC offsets. Null stays null, so a job with no sample
    /// passes no first-seen time to the verifier.
    /// </summary>
    private static DateTimeOffset? ToOffset(DateTime? value) =>
        value.HasValue ? new DateTimeOffset(DateTime.SpecifyKind(value.Value, DateTimeKind.Utc)) : null;

    /// <summary>Per-run tally for the debug report and the renderer's status bar.</summary>
    private sealed class Tally
    {
        /// <summary>
        /// Counts NotYet reasons for pending captures. The dictionary itself, not a copy, is handed
        /// to the report.
        /// </summary>
        private readonly Dictionary<NotYetReason, int> _pending = [];

        public int Candidates { get; set; }

        public int Received { get; set; }

        public int AlreadyReceived { get; set; }

        public int Rejected { get; set; }

        public int UnsupportedSchema { get; set; }

        public int VerificationFailed { get; set; }

        public int Imported { get; private set; }

        public int QuotaExceeded { get; private set; }

        public int ScanInProgress { get; private set; }

        public int ScanFailed { get; private set; }

        public int PcUpdateRequired { get; private set; }

        public int SchemaResumed { get; set; }

        public int SchemaExpired { get; set; }

        /// <summary>Counts one parked pending capture by its classified reason.</summary>
        public void AddPending(NotYetReason reason) =>
            _pending[reason] = _pending.TryGetValue(reason, out var count) ? count + 1 : 1;

        /// <summary>Folds one import step into the outcome counters.</summary>
        public void Add(MobileImportStep step)
        {
            // Steps without a case here change no counter.
            switch (step)
            {
                case MobileImportStep.Imported:
                    Imported++;
                    break;

                case MobileImportStep.QuotaExceeded:
                    QuotaExceeded++;
                    break;

                case MobileImportStep.ScanInProgress:
                    ScanInProgress++;
                    break;

                case MobileImportStep.ScanFailed:
                    ScanFailed++;
                    break;

                case MobileImportStep.PcUpdateRequired:
                    PcUpdateRequired++;
                    break;
            }
        }

        /// <summary>
        /// InboxConfigured is always true here, because the not-configured case returns its own report
        /// before a Tally exists.
        /// </summary>
        public SweepReport ToReport(int boundDeviceCount, int publishFailures, int purged) => new(
            InboxConfigured: true,
            boundDeviceCount,
            Candidates,
            Received,
            AlreadyReceived,
            Rejected,
            UnsupportedSchema,
            VerificationFailed,
            _pending,
            publishFailures,
            Imported,
            purged,
            QuotaExceeded,
            ScanInProgress,
            ScanFailed,
            PcUpdateRequired,
            SchemaResumed,
            SchemaExpired);
    }
}
