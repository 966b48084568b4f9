/*
 * Finds the devices this PC takes captures from. Each folder under devices/ named by a valid
 * UUIDv7 is a device; it is bound to this PC once the phone has written state "bound" into its
 * handshake with boundPcUuid equal to this PC's UUID. Nothing here writes to the inbox.
 */
using AI_CRM.Core.Interfaces.MobileInbox;
using AI_CRM.Core.MobileInbox;
using AI_CRM.Core.MobileInbox.Documents;
using AI_CRM.Core.MobileInbox.Validation;

namespace AI_CRM.Services.MobileInbox;

/// <summary>Read-only survey of the devices bound to this PC.</summary>
public sealed class MobileInboxScanner : IMobileInboxScanner
{
    private readonly IMobileInboxPathResolver _paths;
    private readonly IMobileInboxFileSystem _fileSystem;
    private readonly IPcIdentityService _pc;

    public MobileInboxScanner(IMobileInboxPathResolver paths, IMobileInboxFileSystem fileSystem, IPcIdentityService pc)
    {
        _paths = paths;
        _fileSystem = fileSystem;
        _pc = pc;
    }

    /// <inheritdoc />
    public Task<MobileDeviceSurvey> GetDevicesAsync(CancellationToken cancellationToken = default)
    {
        var root = _paths.GetInboxRoot();
        return Task.FromResult(root is null
            ? new MobileDeviceSurvey(false, [])
            : new MobileDeviceSurvey(true, FindBound(_fileSystem, root, _pc.PcUuid, cancellationToken)));
    }

    /// <summary>The devices under <paramref name="root"/> whose handshake binds them to <paramref name="pcUuid"/>.</summary>
    internal static IReadOnlyList<BoundMobileDevice> FindBound(
        IMobileInboxFileSystem fileSystem, string root, string pcUuid, CancellationToken cancellationToken)
    {
        var handshakes = new HandshakeStore(fileSystem);
        var bound = new List<BoundMobileDevice>();
        foreach (var deviceUuid in fileSystem.GetDirectoryNames(MobileInboxLayout.DevicesRoot(root)).Order(StringComparer.Ordinal))
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (!MobileIdentifier.IsValidUuidV7(deviceUuid))
            {
                continue;
            }

            if (handshakes.Read(root, deviceUuid).Document is { State: HandshakeState.Bound } handshake
                && string.Equals(handshake.BoundPcUuid, pcUuid, StringComparison.Ordinal))
            {
                bound.Add(new BoundMobileDevice(
                    deviceUuid,
                    handshake.DeviceName ?? string.Empty,
                    MobileInboxLayout.PendingFolder(root, deviceUuid),
                    MobileInboxLayout.StatusFolder(root, deviceUuid)));
            }
        }

        return bound;
    }
}
