/*
 * Native open, save and folder pickers. Filters name their extensions without dots. A cancelled
 * picker gives an empty list or null.
 */
namespace AI_CRM.Presentation.Abstractions;

/// <summary>ファイル種類の絞り込み（拡張子はドットなし）。</summary>
public record FileFilter(string Name, params string[] Extensions);

/// <summary>ファイル／フォルダ選択ダイアログ。</summary>
public interface IFilePickerService
{
    /// <summary>複数ファイルを選ぶ。キャンセル時は空。</summary>
    Task<IReadOnlyList<string>> OpenFilesAsync(string title, IReadOnlyList<FileFilter>? filters = null, string? initialFolder = null);

    /// <summary>1 ファイルを選ぶ。キャンセル時は null。</summary>
    Task<string?> OpenFileAsync(string title, IReadOnlyList<FileFilter>? filters = null, string? initialFolder = null);

    /// <summary>保存先を選ぶ。キャンセル時は null。</summary>
    Task<string?> SaveFileAsync(string title, string suggestedName, IReadOnlyList<FileFilter>? filters = null);

    /// <summary>フォルダを選ぶ。キャンセル時は null。</summary>
    Task<string?> OpenFolderAsync(string title, string? initialFolder = null);
}
