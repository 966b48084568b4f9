/*
 * Reads and updates one capture's status file, located from the inbox root plus device and capture
 * ids that must both be valid UUIDv7. Read loads the bytes through StatusFileWriter, decodes the
 * JSON and maps each outcome to a read result. Publish runs a read-modify-write through the
 * writer's Update. Its callback decodes the current document, asks MobileCaptureStatusPolicy
 * whether to write, composes the next revision and records its findings in locals. Once Update
 * returns, its kind plus those locals decide the outcome.
 */
using AI_CRM.Core.Interfaces.MobileInbox;
using AI_CRM.Core.MobileInbox;
using AI_CRM.Core.MobileInbox.Documents;
using AI_CRM.Core.MobileInbox.Validation;

namespace AI_CRM.Services.MobileInbox;

/// <summary><c>status/</c>下のstatusを読み書きする。</summary>
public sealed class CaptureStatusStore : ICaptureStatusStore
{
    private readonly IMobileInboxPathResolver _paths;
    private readonly IPcIdentityService _pc;
    private readonly TimeProvider _time;
    private readonly StatusFileWriter _writer;

    public CaptureStatusStore(
        IMobileInboxPathResolver paths,
        IPcIdentityService pc,
        IMobileInboxFileSystem fileSystem,
        TimeProvider time)
    {
        _paths = paths;
        _pc = pc;
        _time = time;
        _writer = new StatusFileWriter(fileSystem);
    }

    public CaptureStatusReadOutcome Read(string deviceUuid, string captureId)
    {
        // TryResolve fails for a missing root or a bad id. Asking for the root again separates the
        // two cases, giving Unavailable or InvalidDocument.
        if (!TryResolve(deviceUuid, captureId, out var path))
        {
            var missingRoot = _paths.GetInboxRoot() is null;
            return new CaptureStatusReadOutcome(
                missingRoot ? CaptureStatusReadResult.Unavailable : CaptureStatusReadResult.InvalidDocument,
                null);
        }

        var kind = _writer.Read(path, out var bytes);
        // Only a missing or oversized file returns here. Any other read kind goes on to decoding.
        switch (kind)
        {
            case InboxFileReadKind.FileMissing:
                return new CaptureStatusReadOutcome(CaptureStatusReadResult.NotFound, null);
            case InboxFileReadKind.TooLarge:
                return new CaptureStatusReadOutcome(CaptureStatusReadResult.InvalidDocument, null);
        }

        return CaptureStatusJson.Read(bytes) switch
        {
            CaptureStatusOutcome.Success success =>
                new CaptureStatusReadOutcome(CaptureStatusReadResult.Success, success.Document),
            CaptureStatusOutcome.Incomplete =>
                new CaptureStatusReadOutcome(CaptureStatusReadResult.Incomplete, null),
            _ => new CaptureStatusReadOutcome(CaptureStatusReadResult.InvalidDocument, null)
        };
    }

    public CaptureStatusWriteOutcome Publish(CaptureStatusPublishRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);

        if (!TryResolve(request.DeviceUuid, request.CaptureId, out var path))
        {
            var missingRoot = _paths.GetInboxRoot() is null;
            return new CaptureStatusWriteOutcome(
                missingRoot ? CaptureStatusWriteResult.Unavailable : CaptureStatusWriteResult.EditRejected,
                StatusWriteVerdict.CaptureIdMismatch,
                null);
        }

        // These locals are set inside the Update callback and read after Update returns. verdict
        // stays null if the callback never reaches the policy or a mismatch.
        StatusWriteVerdict? verdict = null;
        var unreadable = false;
        long? writtenRevision = null;

        var kind = _writer.Update(path, current =>
        {
            var decoded = CaptureStatusJson.Read(current.Span);
            // A document that decodes as Incomplete is flagged and skipped, and it is later
            // reported as Incomplete instead of as a rejection.
            if (decoded is CaptureStatusOutcome.Incomplete)
            {
                unreadable = true;
                return null;
            }

            // Any other failed decode is treated as a capture mismatch.
            if (decoded is not CaptureStatusOutcome.Success success)
            {
                verdict = StatusWriteVerdict.CaptureIdMismatch;
                return null;
            }

            var existing = success.Document;
            var evaluation = MobileCaptureStatusPolicy.Decide(
                existing, request.Status, request.CaptureId, request.ExpectedRevision);
            // The verdict is kept even when it is not Write, so MapSkip can report why nothing was
            // written.
            verdict = evaluation;
            if (evaluation != StatusWriteVerdict.Write)
            {
                return null;
            }

            // The revision rises by one from the stored document, so 4 becomes 5, and that number
            // goes back to the caller.
            var nextRevision = existing.Revision + 1;
            writtenRevision = nextRevision;
            return CaptureStatusJson.Compose(new CaptureStatusUpdate(
                request.CaptureId,
                request.Status,
                nextRevision,
                _time.GetUtcNow(),
                _pc.PcUuid,
                _pc.PcName,
                request.CustomerCount,
                request.Retryable,
                request.RetryAfter,
                request.Message), existing);
        });

        return kind switch
        {
            InboxFileWriteKind.Written => new CaptureStatusWriteOutcome(
                CaptureStatusWriteResult.Written, StatusWriteVerdict.Write, writtenRevision),
            InboxFileWriteKind.FileMissing => new CaptureStatusWriteOutcome(
                CaptureStatusWriteResult.NotFound, null, null),
            InboxFileWriteKind.TooLarge => new CaptureStatusWriteOutcome(
                CaptureStatusWriteResult.EditRejected, StatusWriteVerdict.CaptureIdMismatch, null),
            InboxFileWriteKind.VerificationFailed => new CaptureStatusWriteOutcome(
                CaptureStatusWriteResult.VerificationFailed, verdict, writtenRevision),
            _ => MapSkip(verdict, unreadable)
        };
    }

    /// <summary>
    /// An unreadable document takes precedence. Otherwise Stale becomes RevisionConflict,
    /// ImportedIsTerminal becomes AlreadyTerminal, AlreadyPublished becomes AlreadyAtOrAhead, and
    /// every other verdict, null included, becomes EditRejected.
    /// </summary>
    private static CaptureStatusWriteOutcome MapSkip(StatusWriteVerdict? verdict, bool unreadable)
    {
        if (unreadable)
        {
            return new CaptureStatusWriteOutcome(CaptureStatusWriteResult.Incomplete, null, null);
        }

        return verdict switch
        {
            StatusWriteVerdict.Stale => new CaptureStatusWriteOutcome(
                CaptureStatusWriteResult.RevisionConflict, StatusWriteVerdict.Stale, null),
            StatusWriteVerdict.ImportedIsTerminal => new CaptureStatusWriteOutcome(
                CaptureStatusWriteResult.AlreadyTerminal, StatusWriteVerdict.ImportedIsTerminal, null),
            StatusWriteVerdict.AlreadyPublished => new CaptureStatusWriteOutcome(
                CaptureStatusWriteResult.AlreadyAtOrAhead, StatusWriteVerdict.AlreadyPublished, null),
            _ => new CaptureStatusWriteOutcome(
                CaptureStatusWriteResult.EditRejected, verdict, null)
        };
    }

    private bool TryResolve(string deviceUuid, string captureId, out string path)
    {
        // path stays empty on failure and must not be used. The root is checked before the ids,
        // and callers separate the two failures by asking for the root again.
        path = string.Empty;
        var root = _paths.GetInboxRoot();
        if (root is null)
        {
            return false;
        }

        if (!MobileIdentifier.IsValidUuidV7(deviceUuid) || !MobileIdentifier.IsValidUuidV7(captureId))
        {
            return false;
        }

        path = MobileInboxLayout.StatusFile(root, deviceUuid, captureId);
        return true;
    }
}
