/*
 * Keeps the files attached to mail templates. Each stored copy gets a folder of its own under
 * "attachments" in the app data folder, so the file keeps its original name (the name the
 * recipient sees) while two files of the same name never collide. The size limit is checked by
 * the screens before a file is added.
 */
using AI_CRM.Core.Interfaces;
using AI_CRM.Core.Services;

namespace AI_CRM.Services;

/// <summary>
/// テンプレート添付ファイルの保管（アプリのデータフォルダの attachments 配下）。
/// </summary>
public sealed class AttachmentService : IAttachmentService
{
    /// <summary>添付ファイル 1 つあたりの上限（10 MB）。</summary>
    public const long MaxAttachmentBytes = 10L * 1024 * 1024;

    private static string AttachmentsDir => Path.Combine(AppDataPath.GetDir(), "attachments");

    public void ValidateAttachmentSize(long sizeBytes)
    {
        if (sizeBytes > MaxAttachmentBytes)
            throw new InvalidOperationException(
                $"ファイルが大きすぎます（{sizeBytes / (1024.0 * 1024.0):F1} MB）。添付できるのは 1 ファイル 10 MB までです。");
    }

    public async Task<(string storedPath, long sizeBytes)> StoreAttachmentAsync(string sourcePath)
    {
        var dir = Path.Combine(AttachmentsDir, Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        var storedPath = Path.Combine(dir, Path.GetFileName(sourcePath));
        await using (var source = File.OpenRead(sourcePath))
        await using (var target = File.Create(storedPath))
        {
            await source.CopyToAsync(target);
        }
        return (storedPath, new FileInfo(storedPath).Length);
    }

    public void DeleteAttachment(string storedPath)
    {
        if (File.Exists(storedPath)) File.Delete(storedPath);
        // 保管時に作った専用フォルダは、空になったら一緒に消す
        var dir = Path.GetDirectoryName(storedPath);
        if (dir is not null && Path.GetDirectoryName(dir) == AttachmentsDir
            && Directory.Exists(dir) && !Directory.EnumerateFileSystemEntries(dir).Any())
            Directory.Delete(dir);
    }
}
