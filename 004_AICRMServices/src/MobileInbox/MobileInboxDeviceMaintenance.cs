/*
 * Lists device folders nobody has written to for MobileInboxMaintenancePolicy's idle window and
 * removes one on request. The last activity is the newest write time of the device folder, its
 * handshake, its pending and status folders and the files in them. Removal is refused (false)
 * while a capture still waits in pending or a job of the device is not settled yet.
 */
using AI_CRM.Core.Interfaces;
using AI_CRM.Core.Interfaces.MobileInbox;
using AI_CRM.Core.MobileInbox;
using AI_CRM.Core.MobileInbox.Validation;

namespace AI_CRM.Services.MobileInbox;

/// <summary>Finds and removes idle device folders of the mobile inbox.</summary>
public sealed class MobileInboxDeviceMaintenance : IMobileInboxDeviceMaintenance
{
    private readonly IMobileInboxPathResolver _paths;
    private readonly IMobileInboxFileSystem _fileSystem;
    private readonly IMobileInboxDeviceFolderRemover _remover;
    private readonly IMobileImportJobRepository _jobs;
    private readonly TimeProvider _time;

    public MobileInboxDeviceMaintenance(
        IMobileInboxPathResolver paths,
        IMobileInboxFileSystem fileSystem,
        IMobileInboxDeviceFolderRemover remover,
        IMobileImportJobRepository jobs,
        TimeProvider time)
    {
        _paths = paths;
        _fileSystem = fileSystem;
        _remover = remover;
        _jobs = jobs;
        _time = time;
    }

    /// <inheritdoc />
    public Task<IReadOnlyList<IdleMobileDevice>> FindIdleDevicesAsync()
    {
        var root = _paths.GetInboxRoot();
        return root is null ? Task.FromResult<IReadOnlyList<IdleMobileDevice>>([]) : Task.Run(() => FindIdle(root));
    }

    /// <inheritdoc />
    public async Task<bool> RemoveAsync(IdleMobileDevice device)
    {
        var root = _paths.GetInboxRoot();
        if (root is null || !MobileIdentifier.IsValidUuidV7(device.DeviceUuid)
            || _fileSystem.GetFileNames(MobileInboxLayout.PendingFolder(root, device.DeviceUuid)).Count > 0)
        {
            return false;
        }

        var unsettled = await _jobs.GetUnsettledAsync().ConfigureAwait(false);
        return !unsettled.Any(j => string.Equals(j.DeviceUuid, device.DeviceUuid, StringComparison.Ordinal))
            && _remover.Remove(root, device.DeviceUuid);
    }

    private IReadOnlyList<IdleMobileDevice> FindIdle(string root)
    {
        var now = _time.GetUtcNow();
        var handshakes = new HandshakeStore(_fileSystem);
        var idle = new List<IdleMobileDevice>();
        foreach (var deviceUuid in _fileSystem.GetDirectoryNames(MobileInboxLayout.DevicesRoot(root)))
        {
            if (!MobileIdentifier.IsValidUuidV7(deviceUuid)
                || LastActivity(root, deviceUuid) is not { } last
                || now - last < MobileInboxMaintenancePolicy.IdleDeviceFolderThreshold)
            {
                continue;
            }

            var name = handshakes.Read(root, deviceUuid).Document?.DeviceName ?? string.Empty;
            idle.Add(new IdleMobileDevice(deviceUuid, name, last));
        }

        return idle;
    }

    private DateTimeOffset? LastActivity(string root, string deviceUuid)
    {
        var pending = MobileInboxLayout.PendingFolder(root, deviceUuid);
        var status = MobileInboxLayout.StatusFolder(root, deviceUuid);
        IEnumerable<string> paths =
        [
            MobileInboxLayout.DeviceFolder(root, deviceUuid),
            MobileInboxLayout.HandshakeFile(root, deviceUuid),
            pending,
            status,
            .. _fileSystem.GetFileNames(pending).Select(n => Path.Combine(pending, n)),
            .. _fileSystem.GetFileNames(status).Select(n => Path.Combine(status, n)),
        ];
        return paths.Select(_fileSystem.GetLastWriteTimeUtc).Max();
    }
}
