/*
 * Copies a verified capture out of the inbox into WorkspaceRoot/<captureId>/, so the import reads
 * files the phone can no longer change. The inbox is only read. Each file is hashed while it is
 * copied and the copy is hashed again from disk; both must match the verified size and SHA-256.
 * A file-system failure reports WorkspaceCopyFailed and a mismatch CopyVerificationFailed; either
 * way the sweep tries again later.
 */
using System.Security.Cryptography;
using AI_CRM.Core.Interfaces.MobileInbox;
using AI_CRM.Core.MobileInbox.Verification;

namespace AI_CRM.Services.Workspace;

/// <summary>Materializes verified captures into the PC's work area.</summary>
public sealed class MobileImportWorkspace : IMobileImportWorkspace
{
    private readonly IMobileWorkspaceFileSystem _workspace;
    private readonly IMobileInboxFileSystem _inbox;

    public MobileImportWorkspace(IMobileWorkspaceFileSystem workspace, IMobileInboxFileSystem inbox)
    {
        _workspace = workspace;
        _inbox = inbox;
    }

    /// <inheritdoc />
    public async Task<WorkspaceMaterializeResult> MaterializeAsync(string captureId, IReadOnlyList<VerifiedFile> files, CancellationToken ct)
    {
        var directory = Path.Combine(_workspace.WorkspaceRoot, captureId);
        try
        {
            _workspace.CreateDirectory(directory);
            foreach (var file in files)
            {
                var target = Path.Combine(directory, file.FileName);
                using (var source = _inbox.OpenExistingForRead(file.SourcePath))
                {
                    if (source is null)
                    {
                        return new WorkspaceMaterializeResult(false, NotYetReason.WorkspaceCopyFailed, null);
                    }

                    using var copy = _workspace.CreateFile(target);
                    if (!Matches(await HashAsync(source, copy, ct).ConfigureAwait(false), file))
                    {
                        return new WorkspaceMaterializeResult(false, NotYetReason.CopyVerificationFailed, null);
                    }
                }

                using var written = _workspace.OpenForRead(target);
                if (!Matches(await HashAsync(written, null, ct).ConfigureAwait(false), file))
                {
                    return new WorkspaceMaterializeResult(false, NotYetReason.CopyVerificationFailed, null);
                }
            }

            return new WorkspaceMaterializeResult(true, null, directory);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return new WorkspaceMaterializeResult(false, NotYetReason.WorkspaceCopyFailed, null);
        }
    }

    private static bool Matches((long Bytes, string Sha256) actual, VerifiedFile file) =>
        actual.Bytes == file.Bytes && string.Equals(actual.Sha256, file.Sha256, StringComparison.Ordinal);

    /// <summary>Reads <paramref name="source"/> to its end, copying it to <paramref name="copy"/> when given.</summary>
    private static async Task<(long Bytes, string Sha256)> HashAsync(Stream source, Stream? copy, CancellationToken ct)
    {
        using var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        var buffer = new byte[81920];
        long total = 0;
        int read;
        while ((read = await source.ReadAsync(buffer, ct).ConfigureAwait(false)) > 0)
        {
            sha.AppendData(buffer, 0, read);
            if (copy is not null)
            {
                await copy.WriteAsync(buffer.AsMemory(0, read), ct).ConfigureAwait(false);
            }
            total += read;
        }

        return (total, Convert.ToHexStringLower(sha.GetHashAndReset()));
    }
}
