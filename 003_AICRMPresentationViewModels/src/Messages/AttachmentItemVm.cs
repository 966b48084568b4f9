/*
 * Holds one attachment's id, name, path and byte size for a list row, and derives a readable size
 * text from the byte count.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace AI_CRM.Presentation.ViewModels.Messages;

/// <summary>
/// 添付ファイル（Attachment）を一覧で表示するための表示用ViewModel。
/// ファイルサイズは人が読みやすい形式（KB/MB）に整形した文字列をプロパティで持つ。
/// </summary>
public partial class AttachmentItemVm : ObservableObject
{
    [ObservableProperty] private int _id;
    [ObservableProperty] private string _fileName = string.Empty;
    [ObservableProperty] private string _filePath = string.Empty;
    [ObservableProperty] private long _fileSizeBytes;

    /// <summary>人が読みやすい形式（KB/MB）のファイルサイズ文字列。</summary>
    public string FileSizeText
    {
        get
        {
            // At 1048576 bytes or more the size is shown in MB, otherwise in KB: 1536 bytes gives
            // "1.5 KB" and 512 gives "0.5 KB".
            if (FileSizeBytes >= 1024 * 1024)
                return $"{FileSizeBytes / (1024.0 * 1024.0):F1} MB";
            return $"{FileSizeBytes / 1024.0:F1} KB";
        }
    }
}
