/*
 * Finds the cloud-drive folders synced to this PC (OneDrive, Dropbox, Google Drive, iCloud Drive,
 * Box) at the places their desktop clients use, and proposes an AI-CRM sub-folder in each as the
 * vault. FindExistingVault looks for the LocalFolderVault layout (aicrm.db or its .aicrm-meta.json /
 * .aicrm-lock.json) in the root and two levels below it. CheckHealth judges a chosen folder: missing
 * or not writable stops (Error); a folder outside every detected cloud root is only a warning,
 * since a NAS share works as well.
 */
using AI_CRM.Core.Domain.Enums;
using AI_CRM.Core.Domain.Results;
using AI_CRM.Core.Interfaces;

namespace AI_CRM.Services;

/// <summary>保管庫に使うクラウド同期フォルダの検出と診断。</summary>
public sealed class CloudFolderService : ICloudFolderService
{
    /// <summary>
    /// Name of the sub-folder proposed as the vault inside each detected root; FindExistingVault
    /// also checks it directly under the root it is given.
    /// </summary>
    private const string VaultFolderName = "AI-CRM";
    /// <summary>
    /// A folder counts as a vault as soon as any one of these files is in it, so a folder holding
    /// only the lock file still qualifies.
    /// </summary>
    private static readonly string[] VaultMarkers = ["aicrm.db", ".aicrm-meta.json", ".aicrm-lock.json"];

    public IEnumerable<CloudFolderCandidate> DetectCandidates()
    {
        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        var roots = new List<(string Name, string Path)>();
        // A variable that is not set adds an empty path, which the filter before the result drops.
        foreach (var variable in new[] { "OneDriveCommercial", "OneDriveConsumer", "OneDrive" })
            roots.Add(("OneDrive", Environment.GetEnvironmentVariable(variable) ?? string.Empty));
        roots.Add(("OneDrive", Path.Combine(home, "OneDrive")));
        roots.Add(("Dropbox", Path.Combine(home, "Dropbox")));
        roots.Add(("Google ドライブ", Path.Combine(home, "Google Drive")));
        roots.Add(("Box", Path.Combine(home, "Box")));
        roots.Add(("iCloud Drive", Path.Combine(home, "Library", "Mobile Documents", "com~apple~CloudDocs")));
        roots.Add(("iCloud Drive", Path.Combine(home, "iCloudDrive")));

        // macOS の File Provider 形式（~/Library/CloudStorage/OneDrive-個人用 など）
        var cloudStorage = Path.Combine(home, "Library", "CloudStorage");
        if (Directory.Exists(cloudStorage))
        {
            foreach (var dir in Directory.EnumerateDirectories(cloudStorage))
            {
                // The provider is the folder name up to its first hyphen, so "OneDrive-個人用" gives
                // "OneDrive" and "GoogleDrive-x" gets the Google ドライブ label.
                var provider = Path.GetFileName(dir).Split('-')[0];
                var label = provider == "GoogleDrive" ? "Google ドライブ" : provider;
                // Google ドライブは「マイドライブ」の下が同期対象。
                var myDrive = new[] { "My Drive", "マイドライブ" }.Select(d => Path.Combine(dir, d)).FirstOrDefault(Directory.Exists);
                // The first existing "My Drive" or "マイドライブ" sub-folder becomes the root; without
                // one, the provider folder itself is used.
                roots.Add((label, myDrive ?? dir));
            }
        }

        // Windows の Google ドライブ（ドライブ文字の「マイドライブ」）
        if (OperatingSystem.IsWindows())
        {
            // Every drive is tried blindly; paths that do not exist are removed by the filter
            // before the result.
            foreach (var drive in DriveInfo.GetDrives())
                foreach (var d in new[] { "My Drive", "マイドライブ" })
                    roots.Add(("Google ドライブ", Path.Combine(drive.Name, d)));
        }

        // Entries whose full paths match once a trailing separator is trimmed collapse into the
        // first one added, so the OneDrive variable and the home-folder guess yield one candidate
        // with the earlier label.
        return roots
            .Where(r => !string.IsNullOrWhiteSpace(r.Path) && Directory.Exists(r.Path))
            .DistinctBy(r => Path.GetFullPath(r.Path).TrimEnd(Path.DirectorySeparatorChar))
            .Select(r => new CloudFolderCandidate(r.Path, r.Name, Path.Combine(r.Path, VaultFolderName)))
            .ToList();
    }

    public string? FindExistingVault(string rootPath)
    {
        if (string.IsNullOrWhiteSpace(rootPath) || !Directory.Exists(rootPath)) return null;
        try
        {
            // The search order is the root, root/AI-CRM, each direct child, then each grandchild,
            // and the first folder holding a marker wins.
            var levels = new List<string> { rootPath, Path.Combine(rootPath, VaultFolderName) };
            var children = Directory.EnumerateDirectories(rootPath).ToList();
            levels.AddRange(children);
            // Grandchildren are listed through SafeDirectories, so one unreadable child is skipped
            // rather than ending the search; a failure listing the root itself returns null.
            levels.AddRange(children.SelectMany(c => SafeDirectories(c)));
            return levels.FirstOrDefault(IsVault);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    public CloudFolderHealth CheckHealth(string path)
    {
        if (string.IsNullOrWhiteSpace(path) || !Directory.Exists(path))
            return new CloudFolderHealth(HealthLevel.Error, ["フォルダが見つかりません。別のフォルダを選んでください。"]);

        try
        {
            // A fresh GUID in the probe name keeps the test from overwriting any existing file.
            var probe = Path.Combine(path, $".aicrm-write-test-{Guid.NewGuid():N}");
            File.WriteAllText(probe, string.Empty);
            File.Delete(probe);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return new CloudFolderHealth(HealthLevel.Error, ["このフォルダには書き込めません。書き込みできるフォルダを選んでください。"]);
        }

        var full = Path.GetFullPath(path);
        // The candidates are detected again on every call, and the prefix match ignores case.
        var inCloud = DetectCandidates().Any(c => full.StartsWith(Path.GetFullPath(c.RootPath), StringComparison.OrdinalIgnoreCase));
        var messages = new List<string>();
        // This note is kept whether the result is Ok or Warning.
        if (IsVault(path)) messages.Add("これまでのデータが入っています。このデータを引き継いで使います。");
        if (!inCloud)
        {
            messages.Add("このフォルダはクラウド同期フォルダ（OneDrive など）の中にありません。ほかの PC と共有されているフォルダかご確認ください。");
            return new CloudFolderHealth(HealthLevel.Warning, messages);
        }
        return new CloudFolderHealth(HealthLevel.Ok, messages);
    }

    private static bool IsVault(string dir) => VaultMarkers.Any(m => File.Exists(Path.Combine(dir, m)));

    private static IEnumerable<string> SafeDirectories(string dir)
    {
        // ToList runs the listing inside the try, so an error raised while enumerating is also
        // caught here.
        try { return Directory.EnumerateDirectories(dir).ToList(); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return []; }
    }
}
