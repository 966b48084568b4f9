/*
 * Reads a device's handshake file in the inbox and writes the PC's answer back into that same
 * file, both through a StatusFileWriter built over the inbox file system. Read maps the raw file
 * result and the handshake parse onto success, missing, retry-later or rejected. Respond rewrites
 * the file only when it still parses as a device request.
 */
using AI_CRM.Core.Interfaces;
using AI_CRM.Core.Interfaces.MobileInbox;
using AI_CRM.Core.MobileInbox;
using AI_CRM.Core.MobileInbox.Documents;
using AI_CRM.Core.MobileInbox.Validation;

namespace AI_CRM.Services.MobileInbox;

/// <summary>
/// Reads the device handshake and writes the PC's response into it.
/// </summary>
internal sealed class HandshakeStore
{
    private readonly StatusFileWriter _writer;

    internal HandshakeStore(IMobileInboxFileSystem fileSystem)
    {
        _writer = new StatusFileWriter(fileSystem);
    }

    /// <summary>
    /// An oversized file is rejected before parsing; an incomplete parse asks the caller to retry
    /// later, and any other parse failure rejects.
    /// </summary>
    internal HandshakeReadOutcome Read(string inboxRoot, string deviceUuid)
    {
        var path = MobileInboxLayout.HandshakeFile(inboxRoot, deviceUuid);
        var read = _writer.Read(path, out var bytes);
        if (read == InboxFileReadKind.FileMissing)
            return new HandshakeReadOutcome(HandshakeReadKind.FileMissing);
        if (read == InboxFileReadKind.TooLarge)
            return new HandshakeReadOutcome(HandshakeReadKind.Rejected);

        return HandshakeJson.Read(bytes, deviceUuid) switch
        {
            HandshakeOutcome.Success success => new HandshakeReadOutcome(HandshakeReadKind.Success, success.Document),
            HandshakeOutcome.Incomplete => new HandshakeReadOutcome(HandshakeReadKind.RetryLater),
            _ => new HandshakeReadOutcome(HandshakeReadKind.Rejected),
        };
    }

    /// <summary>Writes the PC response into the device handshake, best-effort.</summary>
    internal HandshakeResponseResult Respond(
        string inboxRoot,
        string deviceUuid,
        string pcUuid,
        string pcName,
        string cloudAccountHint)
    {
        var path = MobileInboxLayout.HandshakeFile(inboxRoot, deviceUuid);
        HandshakeResponseResult? skipReason = null;
        // Update hands the current file bytes to the callback and writes whatever it returns. A
        // null return leaves the file unchanged, and the callback records why in skipReason for
        // the final mapping.
        var kind = _writer.Update(path, current =>
        {
            switch (HandshakeJson.Read(current.Span, deviceUuid))
            {
                case HandshakeOutcome.Incomplete:
                    skipReason = HandshakeResponseResult.NotParsed; // never construct a replacement
                    return null;
                // A handshake already past the device-requested state is left as it is and
                // reported as superseded.
                case HandshakeOutcome.Success success
                    when success.Document.State is not HandshakeState.Waiting:
                    skipReason = HandshakeResponseResult.Superseded;
                    return null;
                case HandshakeOutcome.Success success:
                    return HandshakeJson.ComposePcResponse(success.Document, pcUuid, pcName, cloudAccountHint);
                default:
                    skipReason = HandshakeResponseResult.Rejected;
                    return null;
            }
        });

        // Any write kind not listed, such as the skip after a null callback result, falls back to
        // the reason the callback recorded, or Rejected if none was set.
        return kind switch
        {
            InboxFileWriteKind.Written => HandshakeResponseResult.Written,
            InboxFileWriteKind.FileMissing => HandshakeResponseResult.FileMissing,
            // A response over the size limit is a reject, not a replaceable not-parsed file.
            InboxFileWriteKind.TooLarge => HandshakeResponseResult.Rejected,
            InboxFileWriteKind.VerificationFailed => HandshakeResponseResult.StatusCommitFailed,
            _ => skipReason ?? HandshakeResponseResult.Rejected,
        };
    }
}

/// <summary>
/// Result of Read; Document is set only when Kind is Success.
/// </summary>
internal sealed record HandshakeReadOutcome(HandshakeReadKind Kind, HandshakeDocument? Document = null);
