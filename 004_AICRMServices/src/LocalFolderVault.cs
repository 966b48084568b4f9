/*
 * Uses a shared or synced folder as the vault and copies files between it and local paths: the
 * database file, the business-card image tree, and three small JSON files for the lock, metadata
 * and shared settings. Before any vault file is read, the hydrator is asked to make it available
 * locally within a timeout. Every write first goes to a uniquely named temporary file in the
 * destination folder, which is then swapped in by replace or move. When the source is missing, the
 * pull and push methods return without doing anything.
 */
using System.Text.Json;
using AI_CRM.Core.Domain.Results;
using AI_CRM.Core.Interfaces;

namespace AI_CRM.Services;

/// <summary>
/// 共有フォルダ（OneDrive・Dropbox などの同期フォルダや NAS 上のフォルダ）を保管場所として使う実装。
/// DB・名刺画像・ロック・メタ情報・共有設定をこのフォルダとの間でコピーする。
/// </summary>
/// <remarks>
/// ファイルの取得は <see cref="ICloudFileHydrator"/> に任せる。
/// </remarks>
public sealed class LocalFolderVault : ICloudVault
{
    /// <summary>
    /// These fixed names form the vault layout. The database file and the three dot-prefixed JSON
    /// files sit at the vault root, and images sit under the BusinessCards subfolder.
    /// </summary>
    private const string DbFileName = "aicrm.db";
    private const string ImagesDirName = "BusinessCards";
    private const string LockFileName = ".aicrm-lock.json";
    private const string MetaFileName = ".aicrm-meta.json";
    private const string SharedSettingsFileName = ".aicrm-shared-settings.json";

    /// <summary>
    /// Lock, metadata and shared settings are written as indented JSON and read back with the same
    /// options.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions
    {
        WriteIndented = true,
    };

    private readonly ICloudFileHydrator _hydrator;

    public LocalFolderVault(ICloudFileHydrator hydrator)
    {
        _hydrator = hydrator;
    }

    /// <summary>
    /// Only checks that the folder exists and never creates it. A blank path, an I/O error or
    /// denied access all give false instead of an exception.
    /// </summary>
    public bool EnsureReachable(string vaultRoot)
    {
        if (string.IsNullOrWhiteSpace(vaultRoot))
        {
            return false;
        }
        try
        {
            return Directory.Exists(vaultRoot);
        }
        catch (IOException)
        {
            return false;
        }
        catch (UnauthorizedAccessException)
        {
            return false;
        }
    }

    public Task EnsureHydratedAsync(string path, TimeSpan timeout, CancellationToken ct = default)
    {
        return _hydrator.EnsureHydratedAsync(path, timeout, ct);
    }

    /// <summary>
    /// If the vault has no database file, the local database is left untouched. The download waits
    /// up to 90 seconds for hydration before copying.
    /// </summary>
    public async Task PullDbAsync(string vaultRoot, string localDbPath, CancellationToken ct = default)
    {
        var src = Path.Combine(vaultRoot, DbFileName);
        if (!File.Exists(src))
        {
            return;
        }
        await EnsureHydratedAsync(src, TimeSpan.FromSeconds(90), ct).ConfigureAwait(false);
        var dir = Path.GetDirectoryName(localDbPath);
        Directory.CreateDirectory(dir!);
        await CopyFileAtomicAsync(src, localDbPath, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Does nothing when there is no local database. The vault root is created if needed, so a push
    /// can set up a new vault folder.
    /// </summary>
    public async Task PushDbAsync(string vaultRoot, string localDbPath, CancellationToken ct = default)
    {
        if (!File.Exists(localDbPath))
        {
            return;
        }
        var dest = Path.Combine(vaultRoot, DbFileName);
        Directory.CreateDirectory(vaultRoot);
        await CopyFileAtomicAsync(localDbPath, dest, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Copies every file in the vault image tree over the local tree. Local files that are not in
    /// the vault are kept, because nothing is deleted.
    /// </summary>
    public async Task PullImagesAsync(
        string vaultRoot,
        string localImageRoot,
        IProgress<(int done, int total)>? progress = null,
        CancellationToken ct = default)
    {
        var srcRoot = Path.Combine(vaultRoot, ImagesDirName);
        await CopyTreeAsync(srcRoot, localImageRoot, progress, ct).ConfigureAwait(false);
    }

    public async Task PushImagesAsync(
        string vaultRoot,
        string localImageRoot,
        IProgress<(int done, int total)>? progress = null,
        CancellationToken ct = default)
    {
        var destRoot = Path.Combine(vaultRoot, ImagesDirName);
        await CopyTreeAsync(localImageRoot, destRoot, progress, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Fetches a single image by its stored relative path. Forward slashes are turned into the
    /// platform separator, so "markdown/a.png" resolves under BusinessCards on any OS. A blank path
    /// or a missing source returns silently.
    /// </summary>
    public async Task PullImageAsync(
        string vaultRoot,
        string relativePath,
        string localImageRoot,
        CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(relativePath))
        {
            return;
        }
        var normalized = relativePath.Replace('/', Path.DirectorySeparatorChar);
        var src = Path.Combine(vaultRoot, ImagesDirName, normalized);
        if (!File.Exists(src))
        {
            return;
        }
        await EnsureHydratedAsync(src, TimeSpan.FromMinutes(2), ct).ConfigureAwait(false);
        var dest = Path.Combine(localImageRoot, normalized);
        await CopyFileAtomicAsync(src, dest, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Lists every file once at the start, so total stays fixed. It reports (0, total) first and
    /// then once after each copied file; for 3 files that gives (0,3), (1,3), (2,3), (3,3). A
    /// missing source root reports nothing. Cancellation is checked before each file, and files
    /// already copied stay in place.
    /// </summary>
    private async Task CopyTreeAsync(
        string sourceRoot,
        string destRoot,
        IProgress<(int done, int total)>? progress,
        CancellationToken ct)
    {
        if (!Directory.Exists(sourceRoot))
        {
            return;
        }
        var files = Directory.GetFiles(sourceRoot, "*", SearchOption.AllDirectories);
        var total = files.Length;
        var current = 0;
        progress?.Report((0, total));
        foreach (var file in files)
        {
            ct.ThrowIfCancellationRequested();
            var rel = Path.GetRelativePath(sourceRoot, file);
            var dest = Path.Combine(destRoot, rel);
            var dir = Path.GetDirectoryName(dest);
            Directory.CreateDirectory(dir!);
            // Each file may wait up to 5 minutes to hydrate. This is longer than the database's 90
            // seconds because it applies per file across the whole tree.
            await EnsureHydratedAsync(file, TimeSpan.FromMinutes(5), ct).ConfigureAwait(false);
            await CopyFileAtomicAsync(file, dest, ct).ConfigureAwait(false);
            progress?.Report((++current, total));
        }
    }

    /// <summary>
    /// Returns null both when there is no lock file and when its content is not valid JSON.
    /// </summary>
    public async Task<VaultLock?> ReadLockAsync(string vaultRoot, CancellationToken ct = default)
    {
        var path = Path.Combine(vaultRoot, LockFileName);
        return await ReadJsonAsync<VaultLock>(path, ct).ConfigureAwait(false);
    }

    public async Task WriteLockAsync(string vaultRoot, VaultLock @lock, CancellationToken ct = default)
    {
        var path = Path.Combine(vaultRoot, LockFileName);
        await WriteJsonAtomicAsync(path, @lock, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Runs synchronously. Delete failures from I/O or access errors are ignored, so the task
    /// always completes successfully even if the lock file remains.
    /// </summary>
    public Task DeleteLockAsync(string vaultRoot, CancellationToken ct = default)
    {
        var path = Path.Combine(vaultRoot, LockFileName);
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }
        return Task.CompletedTask;
    }

    public async Task<VaultMeta?> ReadMetaAsync(string vaultRoot, CancellationToken ct = default)
    {
        var path = Path.Combine(vaultRoot, MetaFileName);
        return await ReadJsonAsync<VaultMeta>(path, ct).ConfigureAwait(false);
    }

    public async Task WriteMetaAsync(string vaultRoot, VaultMeta meta, CancellationToken ct = default)
    {
        var path = Path.Combine(vaultRoot, MetaFileName);
        await WriteJsonAtomicAsync(path, meta, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Shared settings are a flat string-to-string map stored as one JSON object.
    /// </summary>
    public async Task<IReadOnlyDictionary<string, string>?> ReadSharedSettingsAsync(
        string vaultRoot,
        CancellationToken ct = default)
    {
        var path = Path.Combine(vaultRoot, SharedSettingsFileName);
        return await ReadJsonAsync<Dictionary<string, string>>(path, ct).ConfigureAwait(false);
    }

    public async Task WriteSharedSettingsAsync(
        string vaultRoot,
        IReadOnlyDictionary<string, string> values,
        CancellationToken ct = default)
    {
        var path = Path.Combine(vaultRoot, SharedSettingsFileName);
        await WriteJsonAtomicAsync(path, values, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Only JSON parse errors become null. Errors from opening the file or from hydration propagate
    /// to the caller. A file containing the literal null also yields null.
    /// </summary>
    private async Task<T?> ReadJsonAsync<T>(string path, CancellationToken ct) where T : class
    {
        if (!File.Exists(path))
        {
            return null;
        }
        await EnsureHydratedAsync(path, TimeSpan.FromMinutes(1), ct).ConfigureAwait(false);
        try
        {
            await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 4096, useAsync: true);
            return await JsonSerializer.DeserializeAsync<T>(stream, JsonOptions, ct).ConfigureAwait(false);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// The temporary name is the destination file name plus 32 hex digits and ".tmp". With
    /// CreateNew, an existing file is never overwritten. The stream is disposed before
    /// ReplaceOrMove, so the handle is closed before the swap.
    /// </summary>
    private static async Task WriteJsonAtomicAsync<T>(
        string destPath,
        T value,
        CancellationToken ct)
    {
        var dir = Path.GetDirectoryName(destPath);
        Directory.CreateDirectory(dir!);
        var tmp = Path.Combine(dir!, $"{Path.GetFileName(destPath)}.{Guid.NewGuid():N}.tmp");
        await using (var stream = new FileStream(tmp, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, useAsync: true))
        {
            await JsonSerializer.SerializeAsync(stream, value, JsonOptions, ct).ConfigureAwait(false);
        }
        ReplaceOrMove(tmp, destPath);
    }

    /// <summary>
    /// The source is opened with FileShare.ReadWrite so a file still held open for writing
    /// elsewhere can be read. Buffers are 64 KB.
    /// </summary>
    private static async Task CopyFileAtomicAsync(string sourcePath, string destPath, CancellationToken ct)
    {
        var dir = Path.GetDirectoryName(destPath);
        Directory.CreateDirectory(dir!);
        var tmp = Path.Combine(dir!, $"{Path.GetFileName(destPath)}.{Guid.NewGuid():N}.tmp");
        try
        {
            await using (var src = new FileStream(sourcePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 65536, useAsync: true))
            await using (var dst = new FileStream(tmp, FileMode.CreateNew, FileAccess.Write, FileShare.None, 65536, useAsync: true))
            {
                await src.CopyToAsync(dst, ct).ConfigureAwait(false);
            }
        }
        catch
        {
            TryDelete(tmp);
            throw;
        }
        ReplaceOrMove(tmp, destPath);
    }

    /// <summary>
    /// File.Replace is used when the destination exists (no backup kept), and File.Move when it
    /// does not. On an IOException it falls back to overwriting the destination with a plain copy
    /// and then removing the temporary file.
    /// </summary>
    private static void ReplaceOrMove(string tmp, string destPath)
    {
        try
        {
            if (File.Exists(destPath))
            {
                File.Replace(tmp, destPath, null);
            }
            else
            {
                File.Move(tmp, destPath);
            }
        }
        catch (IOException)
        {
            File.Copy(tmp, destPath, overwrite: true);
            TryDelete(tmp);
        }
    }

    /// <summary>
    /// Removes leftover files on a best-effort basis. An I/O error during deletion is ignored.
    /// </summary>
    private static void TryDelete(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch (IOException)
        {
        }
    }
}
