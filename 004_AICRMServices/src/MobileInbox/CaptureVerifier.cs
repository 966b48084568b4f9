/*
 * Decides whether one uploaded capture is complete, still arriving, unsupported or rejected.
 * VerifyAsync first reads and validates the sidecar through ReadSidecar. It then confines each
 * declared file to the pending folder, hydrates it and checks its size against the caller's
 * stability snapshot. Finally it streams each file once, hashing it and keeping its leading bytes
 * for image inspection. Every check returns as soon as it fails, so a capture is Complete only
 * when all its files pass, and link checks run both before and after hydration.
 */
using System.Security.Cryptography;
using AI_CRM.Core.Interfaces;
using AI_CRM.Core.Interfaces.MobileInbox;
using AI_CRM.Core.MobileInbox;
using AI_CRM.Core.MobileInbox.Documents;
using AI_CRM.Core.MobileInbox.Validation;
using AI_CRM.Core.MobileInbox.Verification;

namespace AI_CRM.Services.MobileInbox;

/// <summary>
/// Verifies a manifest-less upload capture.  The sidecar owns the image set; verification hydrates,
/// checks stability, hashes and inspects each declared file, and returns either an accepted evidence graph
/// or a precise not-yet/reject verdict.
/// </summary>
public sealed class CaptureVerifier : ICaptureVerifier
{
    /// <summary>Leading bytes of each file kept for image content inspection.</summary>
    private const int ImageHeaderProbeBytes = 64 * 1024;

    private readonly IMobileInboxFileSystem _fileSystem;
    private readonly ICloudFileHydrator _hydrator;
    private readonly TimeProvider _time;

    public CaptureVerifier(IMobileInboxFileSystem fileSystem, ICloudFileHydrator hydrator, TimeProvider time)
    {
        _fileSystem = fileSystem;
        _hydrator = hydrator;
        _time = time;
    }

    /// <summary>
    /// Transient conditions (missing file, hydration still running, unstable size, size or hash
    /// differing from the sidecar) produce NotYet so the caller can try again. Links, path
    /// traversal and refused images produce Rejected, carrying every declared file name.
    /// </summary>
    public async Task<CaptureVerification> VerifyAsync(
        CaptureCandidate candidate,
        CaptureStabilitySnapshot stability,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(candidate);

        if (_fileSystem.IsLink(candidate.PendingFolderPath) || _fileSystem.IsLink(candidate.SidecarPath))
            return new CaptureVerification.Rejected(RejectReason.SymbolicLinkNotAllowed);

        // 1. Sidecar.
        var sidecarRead = ReadSidecar(candidate, out var sidecar);
        // ReadSidecar returns null only after a successful parse, and then its out parameter holds
        // the sidecar document; the null-forgiving use below relies on that pairing.
        if (sidecarRead is not null) return sidecarRead;
        // The sidecar's own capture id must equal the candidate's exactly (ordinal comparison),
        // otherwise the capture is rejected as a mismatch.
        if (!string.Equals(sidecar!.CaptureId, candidate.CaptureId, StringComparison.Ordinal))
            return new CaptureVerification.Rejected(RejectReason.IdentifierInvalid);

        // 2. Resolve and confine every declared file.
        var paths = new List<(SidecarSide Side, string Path)>(sidecar.Sides.Count);
        foreach (var side in sidecar.Sides)
        {
            // Any file name that resolves outside the pending folder rejects the whole capture
            // before any file is opened or hydrated.
            if (!InboxPathGuard.IsWithinPendingDirectory(candidate.PendingFolderPath, side.FileName, out var resolved))
                return Reject(RejectReason.FilePathOutsideInbox, sidecar);
            if (_fileSystem.IsLink(resolved)) return Reject(RejectReason.SymbolicLinkNotAllowed, sidecar);
            paths.Add((side, resolved));
        }

        // 3. Hydrate, then require every file to be present, stable and final (not a link after hydration).
        foreach (var (_, path) in paths)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // A missing file defers rather than rejects, since the phone may not have uploaded it
            // yet.
            if (!_fileSystem.FileExists(path)) return new CaptureVerification.NotYet(NotYetReason.ImageFileMissing);
            try
            {
                // Hydration timeouts and IO errors both count as an upload still in progress, so
                // the capture is deferred instead of failing.
                await _hydrator.EnsureHydratedAsync(path, MobileInboxVerificationPolicy.HydrationTimeout, cancellationToken)
                    .ConfigureAwait(false);
            }
            catch (TimeoutException)
            {
                return new CaptureVerification.NotYet(NotYetReason.PlaceholderNotHydrated);
            }
            catch (IOException)
            {
                return new CaptureVerification.NotYet(NotYetReason.PlaceholderNotHydrated);
            }

            if (_fileSystem.IsLink(path)) return Reject(RejectReason.SymbolicLinkNotAllowed, sidecar);
        }

        // 4. Stability.  Any change resets the window and defers; never accept half a capture.
        var currentSizes = new Dictionary<string, long>(StringComparer.Ordinal);
        foreach (var (side, path) in paths)
        {
            var length = _fileSystem.GetFileLength(path);
            // A file that vanished between hydration and sizing defers as missing.
            if (length is null) return new CaptureVerification.NotYet(NotYetReason.ImageFileMissing);
            currentSizes[side.FileName] = length.Value;
        }

        // Decide compares the first-seen sizes and time with the sizes just read and the current
        // UTC time. Anything but Stable defers and passes on the observation the decision wants
        // saved for the next call.
        var decision = CaptureStabilityPolicy.Decide(stability.FirstSeenSizes, stability.FirstSeenAt, currentSizes, _time.GetUtcNow());
        if (decision.Verdict != StabilityVerdict.Stable)
        {
            return new CaptureVerification.NotYet(decision.Reason ?? NotYetReason.AwaitingSizeStability, decision.ObservationToPersist);
        }

        // 5. Hash and inspect every file — and verify the size we declared.
        var verified = new List<VerifiedFile>(paths.Count);
        foreach (var (side, path) in paths)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // The stable size must also equal the size the sidecar declared; a mismatch defers
            // with SizeMismatch and no observation to persist.
            if (currentSizes[side.FileName] != side.DeclaredBytes)
                return new CaptureVerification.NotYet(NotYetReason.SizeMismatch, null);

            using var stream = _fileSystem.OpenExistingForRead(path);
            if (stream is null) return new CaptureVerification.NotYet(NotYetReason.ImageFileMissing, null);

            // Keeps at most the first 64 KiB: a 10,000-byte file gets a 10,000-byte header buffer
            // and a 5 MB file a 65,536-byte one, so the cast to int cannot overflow.
            var header = new byte[(int)Math.Min(side.DeclaredBytes, ImageHeaderProbeBytes)];
            var headerLength = 0;

            using var sha = SHA256.Create();
            var buffer = new byte[81920];
            long total = 0;
            int read;
            // Each file is read once, and the same chunks feed both the hash and the header
            // buffer.
            while ((read = await stream.ReadAsync(buffer, cancellationToken).ConfigureAwait(false)) > 0)
            {
                total += read;
                // Stops early once more bytes arrive than declared, which means the file grew
                // after the size check.
                if (total > side.DeclaredBytes)
                    return new CaptureVerification.NotYet(NotYetReason.SizeMismatch, null);
                sha.TransformBlock(buffer, 0, read, null, 0);
                // Only the unfilled part of the header is copied. With a 65,536-byte header and an
                // 81,920-byte first chunk, 65,536 bytes are copied and later chunks copy nothing.
                var copyLength = Math.Min(header.Length - headerLength, read);
                if (copyLength > 0) { Array.Copy(buffer, 0, header, headerLength, copyLength); headerLength += copyLength; }
            }
            sha.TransformFinalBlock(Array.Empty<byte>(), 0, 0);

            // A read shorter than declared also means the file changed after sizing.
            if (total != side.DeclaredBytes) return new CaptureVerification.NotYet(NotYetReason.SizeMismatch, null);

            // The hash is rendered as lowercase hex and compared ordinally, so the declared hash
            // matches only in that form; a mismatch defers rather than rejects.
            var hash = Convert.ToHexString(sha.Hash!).ToLowerInvariant();
            if (!string.Equals(hash, side.Sha256, StringComparison.Ordinal))
                return new CaptureVerification.NotYet(NotYetReason.HashMismatch, null);

            // Only the collected leading bytes are inspected; an image the validator refuses
            // rejects the capture with the validator's own reason.
            var image = ImageContentValidator.Inspect(header.AsSpan(0, headerLength));
            if (!image.IsAccepted) return Reject(image.Reason!.Value, sidecar);

            verified.Add(VerifiedFile.From(side, path, total, image));
        }

        // Complete carries the sidecar document and one VerifiedFile per side, in sidecar order.
        return new CaptureVerification.Complete(sidecar, verified);
    }

    /// <summary>
    /// Returns a verdict that stops verification, or null with document set when the sidecar parsed
    /// and validated.
    /// </summary>
    private CaptureVerification? ReadSidecar(CaptureCandidate candidate, out SidecarDocument? document)
    {
        document = null;
        byte[] bytes;
        using (var stream = _fileSystem.OpenExistingForRead(candidate.SidecarPath))
        {
            if (stream is null) return new CaptureVerification.NotYet(NotYetReason.SidecarUnreadable);
            using var buffer = new MemoryStream();
            var chunk = new byte[8192];
            int read;
            while ((read = stream.Read(chunk, 0, chunk.Length)) > 0)
            {
                buffer.Write(chunk, 0, read);
                // The buffered sidecar may not exceed 256 KiB; the check runs after each 8 KiB
                // chunk, so reading stops within one chunk of the limit.
                if (buffer.Length > MobileInboxLimits.MaxSidecarJsonBytes)
                    return new CaptureVerification.Rejected(RejectReason.JsonTooLarge);
            }
            bytes = buffer.ToArray();
        }

        var outcome = SidecarJsonReader.Read(bytes);
        // A sidecar whose JSON fails only as malformed is treated as still being written and
        // defers as unreadable; any other read failure is a final reject.
        if (outcome is JsonReadOutcome.Rejected readReject)
        {
            return readReject.Reason != RejectReason.JsonMalformed
                ? new CaptureVerification.Rejected(readReject.Reason)
                : new CaptureVerification.NotYet(NotYetReason.SidecarUnreadable); // half-written
        }

        // The parsed JSON document is disposed when this method returns, after validation has run.
        using var doc = ((JsonReadOutcome.Success)outcome).Document;
        switch (SidecarSchemaValidator.Validate(doc))
        {
            case SidecarParseOutcome.Accepted accepted:
                return Accept(accepted, out document!);
            case SidecarParseOutcome.Unsupported unsupported:
                // A sidecar whose schema version the validator does not support yields
                // Unsupported, carrying that version, rather than a reject.
                return new CaptureVerification.Unsupported(unsupported.SchemaVersion);
            case SidecarParseOutcome.Rejected rejected:
                return new CaptureVerification.Rejected(rejected.Reason);
            default:
                return new CaptureVerification.Rejected(RejectReason.FieldTypeInvalid);
        }
    }

    /// <summary>
    /// Rejects list every declared file name, not only the failing one.
    /// </summary>
    private static CaptureVerification.Rejected Reject(RejectReason reason, SidecarDocument document) =>
        new(reason, document.Sides.Select(s => s.FileName).ToArray());

    /// <summary>
    /// Hands back the validated document through the out parameter and returns null, the success
    /// signal that VerifyAsync checks.
    /// </summary>
    private static CaptureVerification? Accept(SidecarParseOutcome.Accepted accepted, out SidecarDocument document)
    {
        document = accepted.Document;
        return null;
    }
}
