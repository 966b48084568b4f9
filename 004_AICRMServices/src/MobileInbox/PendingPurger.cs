/*
 * Removes a finished capture's files from the device's shared pending folder. TryPurge checks the
 * capture ID and refuses a linked folder. It then deletes each name listed in the job's
 * PendingFileNames and finally the sidecar, returning true only if every delete is confirmed.
 */
using AI_CRM.Core.Domain.Entities;
using AI_CRM.Core.Interfaces.MobileInbox;
using AI_CRM.Core.MobileInbox.Import;
using AI_CRM.Core.MobileInbox.Validation;

namespace AI_CRM.Services.MobileInbox;

/// <summary>
/// Deletes a job's captured files and sidecar from the device's shared pending folder.
/// </summary>
/// <remarks>
/// Every delete checks containment against the bound folder and refuses links,
/// re-checked per file.
/// </remarks>
public sealed class PendingPurger : IPendingPurger
{
    private const string SidecarExtension = ".json";

    private readonly IMobileInboxFileSystem _fileSystem;

    /// <summary>Initializes the purger.</summary>
    public PendingPurger(IMobileInboxFileSystem fileSystem)
    {
        _fileSystem = fileSystem;
    }

    /// <inheritdoc />
    public bool TryPurge(MobileImportJob job, BoundMobileDevice device)
    {
        ArgumentNullException.ThrowIfNull(job);
        ArgumentNullException.ThrowIfNull(device);

        // The capture ID forms the sidecar name, so an ID that is not a UUIDv7 ends the purge
        // before any delete.
        if (!MobileIdentifier.IsValidUuidV7(job.CaptureId))
        {
            return false;
        }

        // A linked pending folder could steer every delete outside the binding.
        if (_fileSystem.IsLink(device.PendingFolderPath))
        {
            return false;
        }

        var allConfirmed = true;
        // With &=, every remaining file is still tried after a failure, so one locked file does
        // not stop the rest, but the overall result becomes false.
        foreach (var fileName in PendingFileNameList.Parse(job.PendingFileNames))
        {
            allConfirmed &= TryDelete(device.PendingFolderPath, fileName);
        }

        // The sidecar's file name is not a validated-set name; it is always
        // {CaptureId}.json, so it gets the same containment treatment as any other.
        allConfirmed &= TryDelete(device.PendingFolderPath, job.CaptureId + SidecarExtension);
        return allConfirmed;
    }

    private bool TryDelete(string pendingFolder, string fileName)
    {
        // A name that resolves outside the pending folder counts as an unconfirmed delete.
        if (!InboxPathGuard.IsWithinPendingDirectory(pendingFolder, fileName, out var path))
        {
            return false;
        }

        // The path guard is lexical; a reparse point inside the pending folder can
        // still steer the delete outside the binding.
        if (_fileSystem.IsLink(path))
        {
            return false;
        }

        // The result is whatever the file system reports for the delete.
        return _fileSystem.DeleteFile(path);
    }
}
