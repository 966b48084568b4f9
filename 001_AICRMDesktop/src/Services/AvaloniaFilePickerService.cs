/*
 * Opens the platform's file, save and folder pickers through the storage provider of the active
 * window, or of the main window when none is active. Filters become "*.ext" patterns and picked
 * items are returned as local paths. A cancelled picker, or no window to open it from, gives an
 * empty list or null.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Platform.Storage;
using AI_CRM.Presentation.Abstractions;

namespace AI_CRM.Desktop.Services;

/// <summary>IFilePickerService の Avalonia 実装（StorageProvider を使う）。</summary>
public class AvaloniaFilePickerService : IFilePickerService
{
    public async Task<IReadOnlyList<string>> OpenFilesAsync(string title, IReadOnlyList<FileFilter>? filters = null, string? initialFolder = null)
        => await PickFilesAsync(title, filters, initialFolder, allowMultiple: true);

    public async Task<string?> OpenFileAsync(string title, IReadOnlyList<FileFilter>? filters = null, string? initialFolder = null)
        => (await PickFilesAsync(title, filters, initialFolder, allowMultiple: false)).FirstOrDefault();

    public async Task<string?> SaveFileAsync(string title, string suggestedName, IReadOnlyList<FileFilter>? filters = null)
    {
        var storage = GetStorageProvider();
        if (storage is null)
            return null;

        var file = await storage.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = title,
            SuggestedFileName = suggestedName,
            FileTypeChoices = ToFileTypes(filters),
            // 拡張子を打たずに保存したときは最初のフィルタの拡張子を付ける
            DefaultExtension = filters?.FirstOrDefault()?.Extensions.FirstOrDefault(),
            ShowOverwritePrompt = true,
        });
        return file?.TryGetLocalPath();
    }

    public async Task<string?> OpenFolderAsync(string title, string? initialFolder = null)
    {
        var storage = GetStorageProvider();
        if (storage is null)
            return null;

        var folders = await storage.OpenFolderPickerAsync(new FolderPickerOpenOptions
        {
            Title = title,
            AllowMultiple = false,
            SuggestedStartLocation = await GetStartFolderAsync(storage, initialFolder),
        });
        return folders.Count > 0 ? folders[0].TryGetLocalPath() : null;
    }

    private static async Task<IReadOnlyList<string>> PickFilesAsync(
        string title, IReadOnlyList<FileFilter>? filters, string? initialFolder, bool allowMultiple)
    {
        var storage = GetStorageProvider();
        if (storage is null)
            return Array.Empty<string>();

        var files = await storage.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = title,
            AllowMultiple = allowMultiple,
            FileTypeFilter = ToFileTypes(filters),
            SuggestedStartLocation = await GetStartFolderAsync(storage, initialFolder),
        });
        // Items without a local path (e.g. from a portal that only gives streams) are skipped.
        return files.Select(f => f.TryGetLocalPath()).OfType<string>().ToList();
    }

    private static List<FilePickerFileType>? ToFileTypes(IReadOnlyList<FileFilter>? filters)
        => filters?.Select(f => new FilePickerFileType(f.Name)
        {
            Patterns = f.Extensions.Select(ext => "*." + ext).ToList(),
        }).ToList();

    private static async Task<IStorageFolder?> GetStartFolderAsync(IStorageProvider storage, string? folder)
        => string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder)
            ? null
            : await storage.TryGetFolderFromPathAsync(folder);

    private static IStorageProvider? GetStorageProvider()
    {
        var lifetime = Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime;
        var window = lifetime?.Windows.FirstOrDefault(w => w.IsActive) ?? lifetime?.MainWindow;
        return window?.StorageProvider;
    }
}
