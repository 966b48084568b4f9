/*
 * Gives access to the clipboard of the active window, or of the main window when no window is
 * active. Every member resolves the clipboard afresh and returns nothing, null or false when there
 * is no window. Text is read and written directly. Images are read as a bitmap and encoded into a
 * byte array. HasImage checks the available formats synchronously with a short time limit.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Media.Imaging;
using AI_CRM.Presentation.Abstractions;

namespace AI_CRM.Desktop.Services;

/// <summary>
/// PresentationLocator.Clipboard の Avalonia 実装。
/// Avalonia 11 は TopLevel.Clipboard（TopLevel.GetTopLevel(visual) でも取得可）を提供する。
/// </summary>
public class AvaloniaClipboardService : IClipboardService
{
    public bool HasImage
    {
        get
        {
            var clipboard = GetClipboard();
            if (clipboard is null)
                return false;

            try
            {
                var formatsTask = clipboard.GetDataFormatsAsync();
                // Blocks for at most 500 ms on the asynchronous format query; a timeout reports no
                // image instead of waiting longer.
                if (!formatsTask.Wait(TimeSpan.FromMilliseconds(500)))
                    return false;
                return formatsTask.Result.Contains(DataFormat.Bitmap);
            }
            catch (AggregateException)
            {
                // Wait wraps a failure of the query in AggregateException, and any such failure
                // also reports no image.
                return false;
            }
        }
    }

    public async Task SetTextAsync(string text)
    {
        var clipboard = GetClipboard();
        if (clipboard is null)
            return;
        await clipboard.SetTextAsync(text);
    }

    public async Task<string?> GetTextAsync()
    {
        var clipboard = GetClipboard();
        if (clipboard is null)
            return null;
        return await clipboard.TryGetTextAsync();
    }

    public async Task<byte[]?> GetImagePngAsync()
    {
        var clipboard = GetClipboard();
        if (clipboard is null)
            return null;

        var bitmap = await clipboard.TryGetBitmapAsync();
        if (bitmap is null)
            return null;

        // Both the bitmap and the stream are disposed after encoding; ToArray copies the encoded
        // bytes out before the stream goes away.
        using (bitmap)
        using (var ms = new MemoryStream())
        {
            bitmap.Save(ms);
            return ms.ToArray();
        }
    }

    /// <summary>
    /// アクティブウィンドウ（なければ MainWindow）から IClipboard を取得する。
    /// 子ウィンドウ表示中でも貼付フォーカスがある画面側を優先する。
    /// </summary>
    private static IClipboard? GetClipboard()
    {
        var lifetime = Application.Current?.ApplicationLifetime
            as Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime;

        // Takes the first active window, so a focused child window wins over the main window.
        var window = lifetime?.Windows.FirstOrDefault(w => w.IsActive) ?? lifetime?.MainWindow;
        if (window is null)
            return null;

        return window.Clipboard;
    }
}
