/*
 * Lists captures waiting for one device. A name counts only if it ends in .json, its stem is a
 * valid UUIDv7 capture id, and a file of the same name exists in the device's status folder. The
 * work runs synchronously and is wrapped in a completed task, ordered by capture id.
 */
using AI_CRM.Core.Interfaces.MobileInbox;
using AI_CRM.Core.MobileInbox;
using AI_CRM.Core.MobileInbox.Validation;

namespace AI_CRM.Services.MobileInbox;

/// <summary>pendingフォルダを走査し、sidecarとstatusファイル両方の存在をもって候補とする。</summary>
public sealed class CaptureCandidateLister : ICaptureCandidateLister
{
    private const string SidecarExtension = ".json";

    private readonly IMobileInboxFileSystem _fileSystem;

    public CaptureCandidateLister(IMobileInboxFileSystem fileSystem)
    {
        _fileSystem = fileSystem;
    }

    public Task<IReadOnlyList<CaptureCandidate>> ListCandidatesAsync(
        BoundMobileDevice device,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(device);

        return Task.FromResult(List(device, cancellationToken));
    }

    private IReadOnlyList<CaptureCandidate> List(BoundMobileDevice device, CancellationToken cancellationToken)
    {
        if (!_fileSystem.DirectoryExists(device.PendingFolderPath))
        {
            // A missing pending folder yields an empty list, not an error.
            return [];
        }

        var candidates = new List<CaptureCandidate>();
        foreach (var name in _fileSystem.GetFileNames(device.PendingFolderPath))
        {
            cancellationToken.ThrowIfCancellationRequested();

            var isSidecar = name.EndsWith(SidecarExtension, StringComparison.OrdinalIgnoreCase);
            if (!isSidecar)
            {
                continue;
            }

            // Drops the five-character extension whatever its case, so "abc.JSON" gives "abc".
            var captureId = name[..^SidecarExtension.Length];
            if (!MobileIdentifier.IsValidUuidV7(captureId))
            {
                continue;
            }

            // The status file is looked up under the same name, extension included, in the status
            // folder instead of the pending one.
            var statusFilePath = Path.Combine(device.StatusFolderPath, name);
            if (!_fileSystem.FileExists(statusFilePath))
            {
                continue;
            }

            candidates.Add(new CaptureCandidate(
                device.DeviceUuid,
                captureId,
                device.PendingFolderPath,
                Path.Combine(device.PendingFolderPath, name)));
        }

        // UUIDv7 strings begin with a timestamp, so under ordinal comparison ids in the same
        // letter case sort by creation time.
        candidates.Sort(static (a, b) => string.CompareOrdinal(a.CaptureId, b.CaptureId));
        return candidates;
    }
}
