/*
 * The PC's own work area for mobile captures, a mobile-workspace folder in the app-data folder and
 * so outside the inbox. Each verified capture is copied into a folder of its own there before it
 * is read and imported.
 */
using AI_CRM.Core.Interfaces;
using AI_CRM.Core.Interfaces.MobileInbox;

namespace AI_CRM.Services.Workspace;

/// <summary>File-system access for the capture work copies.</summary>
public sealed class PhysicalMobileWorkspaceFileSystem : IMobileWorkspaceFileSystem
{
    public PhysicalMobileWorkspaceFileSystem(IAppDataPathProvider appData)
    {
        WorkspaceRoot = Path.Combine(appData.GetAppDataDir(), "mobile-workspace");
    }

    public string WorkspaceRoot { get; }

    public bool DirectoryExists(string path) => Directory.Exists(path);

    public IReadOnlyList<string> GetDirectoryNames(string path) =>
        Directory.Exists(path) ? Directory.GetDirectories(path).Select(p => Path.GetFileName(p)).ToArray() : [];

    public void CreateDirectory(string path) => Directory.CreateDirectory(path);

    public void DeleteDirectory(string path)
    {
        if (Directory.Exists(path))
        {
            Directory.Delete(path, recursive: true);
        }
    }

    public Stream CreateFile(string path) => new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None);

    public Stream OpenForRead(string path) => new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
}
