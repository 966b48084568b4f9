/*
 * Deletes one device's whole folder under the inbox's devices directory. Remove rejects a blank
 * root and any device ID that is not a UUIDv7, resolves the target through TryResolve, and refuses
 * links. It then deletes recursively, turning expected IO errors into false. TryResolve normalizes
 * the paths and requires the target to lie under the devices folder and to end in the exact UUID.
 */
using AI_CRM.Core.Interfaces.MobileInbox;
using AI_CRM.Core.MobileInbox;
using AI_CRM.Core.MobileInbox.Validation;

namespace AI_CRM.Services.MobileInbox;

/// <summary>
/// Removes a device's inbox folder, revalidating containment and reparse state at
/// delete time.
/// </summary>
public sealed class PhysicalMobileInboxDeviceFolderRemover :
    IMobileInboxDeviceFolderRemover
{
    private readonly IMobileInboxFileSystem _fileSystem;

    /// <summary>Initializes the remover.</summary>
    public PhysicalMobileInboxDeviceFolderRemover(
        IMobileInboxFileSystem fileSystem)
    {
        _fileSystem = fileSystem;
    }

    /// <inheritdoc />
    public bool Remove(string inboxRoot, string deviceUuid)
    {
        // A blank root has nothing to resolve against.
        if (string.IsNullOrWhiteSpace(inboxRoot))
        {
            return false;
        }

        // Containment is rooted in the validated UUID's own segment under devices,
        // so anything that is not a UUID is rejected here.
        if (!MobileIdentifier.IsValidUuidV7(deviceUuid))
        {
            return false;
        }

        if (!TryResolve(inboxRoot, deviceUuid, out var target))
        {
            return false;
        }

        // A reparse point could redirect the recursive delete outside the binding;
        // leave it in place rather than follow it.
        if (_fileSystem.IsLink(target))
        {
            return false;
        }

        try
        {
            // The recursive delete removes the folder and everything under it in one call.
            Directory.Delete(target, recursive: true);
            return true;
        }
        catch (DirectoryNotFoundException)
        {
            // Already gone (externally removed or never created) counts as confirmed.
            return true;
        }
        catch (Exception exception) when (exception is IOException
            or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            // Locks, offline media, and shell handles are expected causes, not bugs.
            return false;
        }
    }

    /// <summary>
    /// Resolves the device folder and confirms it lies under the devices folder and
    /// ends in exactly the device UUID.
    /// </summary>
    private static bool TryResolve(string inboxRoot, string deviceUuid, out string target)
    {
        // target stays empty on every false return, so callers never receive a partial path.
        target = string.Empty;
        string devicesRoot;
        string resolved;
        try
        {
            // A trailing separator makes the boundary prefix explicit, so a sibling
            // such as "devices-other" can never pass a bare string prefix check.
            devicesRoot = Path.GetFullPath(MobileInboxLayout.DevicesRoot(inboxRoot));
            if (!devicesRoot.EndsWith(Path.DirectorySeparatorChar))
            {
                devicesRoot += Path.DirectorySeparatorChar;
            }

            // GetFullPath collapses "." and ".." segments, so the prefix test below runs on the
            // normalized path. That test ignores case, so C:\inbox\Devices\<uuid> passes under a
            // root of C:\Inbox\devices\.
            resolved = Path.GetFullPath(MobileInboxLayout.DeviceFolder(inboxRoot, deviceUuid));
        }
        catch (Exception exception) when (exception is ArgumentException
            or NotSupportedException or PathTooLongException)
        {
            return false;
        }

        // Accepted by the OS but outside the devices folder; refuse rather than
        // delete an arbitrary path.
        if (!resolved.StartsWith(devicesRoot, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // Belt and suspenders: the final segment must be exactly the UUID.
        if (!string.Equals(Path.GetFileName(resolved), deviceUuid, StringComparison.Ordinal))
        {
            // Reached when the last segment differs from the validated UUID in any way, including
            // case, because this comparison is ordinal.
            return false;
        }

        target = resolved;
        return true;
    }
}
