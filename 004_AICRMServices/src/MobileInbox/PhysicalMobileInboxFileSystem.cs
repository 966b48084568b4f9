/*
 * The inbox seam over the real file system. Listings return bare names and are empty for a
 * missing folder; opening a missing file returns null instead of throwing, so a capture that is
 * still syncing does not abort a sweep. IsLink means a symbolic link or a junction only: cloud
 * placeholders are reparse points too, and they are handled by hydration, not refused.
 */
using AI_CRM.Core.Interfaces.MobileInbox;

namespace AI_CRM.Services.MobileInbox;

/// <summary>File-system access for the mobile inbox.</summary>
public sealed class PhysicalMobileInboxFileSystem : IMobileInboxFileSystem
{
    public bool DirectoryExists(string path) => Directory.Exists(path);

    public IReadOnlyList<string> GetDirectoryNames(string path) =>
        Directory.Exists(path) ? Directory.GetDirectories(path).Select(p => Path.GetFileName(p)).ToArray() : [];

    public IReadOnlyList<string> GetFileNames(string path) =>
        Directory.Exists(path) ? Directory.GetFiles(path).Select(p => Path.GetFileName(p)).ToArray() : [];

    public bool FileExists(string path) => File.Exists(path);

    public long? GetFileLength(string path)
    {
        var info = new FileInfo(path);
        return info.Exists ? info.Length : null;
    }

    public DateTimeOffset? GetLastWriteTimeUtc(string path)
    {
        var info = Info(path);
        return info.Exists ? new DateTimeOffset(info.LastWriteTimeUtc, TimeSpan.Zero) : null;
    }

    public bool IsLink(string path) => Info(path).LinkTarget is not null;

    public Stream? OpenExistingForUpdate(string path) =>
        OpenExisting(path, FileAccess.ReadWrite, FileShare.Read);

    public Stream? OpenExistingForRead(string path) =>
        OpenExisting(path, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);

    public void FlushToDisk(Stream stream)
    {
        if (stream is FileStream file)
        {
            file.Flush(flushToDisk: true);
        }
        else
        {
            stream.Flush();
        }
    }

    /// <summary>True when the file is gone afterwards, including when it was never there.</summary>
    public bool DeleteFile(string path)
    {
        try
        {
            File.Delete(path);
            return true;
        }
        catch (DirectoryNotFoundException)
        {
            return true;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    private static FileSystemInfo Info(string path) =>
        Directory.Exists(path) ? new DirectoryInfo(path) : new FileInfo(path);

    private static Stream? OpenExisting(string path, FileAccess access, FileShare share)
    {
        try
        {
            return new FileStream(path, FileMode.Open, access, share);
        }
        catch (Exception exception) when (exception is FileNotFoundException or DirectoryNotFoundException)
        {
            return null;
        }
    }
}
