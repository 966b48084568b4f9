/*
 * Text and image access to the system clipboard. Members give nothing when no window is open.
 */
namespace AI_CRM.Presentation.Abstractions;

/// <summary>クリップボード。</summary>
public interface IClipboardService
{
    /// <summary>画像が入っているか。</summary>
    bool HasImage { get; }

    Task SetTextAsync(string text);

    Task<string?> GetTextAsync();

    /// <summary>画像を PNG バイト列で取り出す。画像がなければ null。</summary>
    Task<byte[]?> GetImagePngAsync();
}
