/*
 * A multi-line text box for Markdown notes that also takes images: pasting an image from the
 * clipboard, or dropping image files on it, saves each image in the note-image store and inserts
 * a "![画像](markdown/xxxx.png)" link at the caret. A paste without an image inserts the clipboard
 * text as usual. Text is bound two-way like any TextBox.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using AI_CRM.Desktop.Services;
using AI_CRM.Services;

namespace AI_CRM.Desktop.Controls;

/// <summary>画像の貼り付け・ドロップに対応した Markdown 入力欄。</summary>
public class MarkdownEditor : TextBox
{
    private readonly AvaloniaClipboardService _clipboard = new();

    /// <summary>見た目は通常の TextBox のテーマを使う。</summary>
    protected override Type StyleKeyOverride => typeof(TextBox);

    public MarkdownEditor()
    {
        AcceptsReturn = true;
        TextWrapping = TextWrapping.Wrap;
        // Tunnel, so the paste key is seen before TextBox pastes the text itself.
        AddHandler(KeyDownEvent, OnPreviewKeyDown, RoutingStrategies.Tunnel);
        DragDrop.SetAllowDrop(this, true);
        AddHandler(DragDrop.DragOverEvent, OnDragOver);
        AddHandler(DragDrop.DropEvent, OnDrop);
    }

    private async void OnPreviewKeyDown(object? sender, KeyEventArgs e)
    {
        if (IsReadOnly || PasteGesture?.Matches(e) != true)
            return;

        e.Handled = true;
        var png = await _clipboard.GetImagePngAsync();
        if (png is not null)
        {
            InsertAtCaret(ImageLink(MarkdownImageStore.SaveFromBytes(png)));
            return;
        }

        var text = await _clipboard.GetTextAsync();
        if (!string.IsNullOrEmpty(text))
            InsertAtCaret(text);
    }

    private static void OnDragOver(object? sender, DragEventArgs e)
    {
        e.DragEffects = e.DataTransfer.Contains(DataFormat.File) ? DragDropEffects.Copy : DragDropEffects.None;
        e.Handled = true;
    }

    private void OnDrop(object? sender, DragEventArgs e)
    {
        var paths = e.DataTransfer.TryGetFiles()?
            .Select(f => f.TryGetLocalPath())
            .Where(p => p is not null && MarkdownImageStore.IsSupportedImageFile(p))
            .ToList();
        if (paths is null || paths.Count == 0)
            return;

        e.Handled = true;
        InsertAtCaret(string.Join("\n", paths.Select(p => ImageLink(MarkdownImageStore.SaveFromFile(p!)))));
    }

    private static string ImageLink(string relativePath) => $"![画像]({relativePath})";

    /// <summary>選択範囲があれば置き換え、なければカーソル位置に挿入する。</summary>
    private void InsertAtCaret(string insert)
    {
        var text = Text ?? string.Empty;
        var start = Math.Clamp(Math.Min(SelectionStart, SelectionEnd), 0, text.Length);
        var end = Math.Clamp(Math.Max(SelectionStart, SelectionEnd), 0, text.Length);
        Text = text[..start] + insert + text[end..];
        CaretIndex = start + insert.Length;
        ClearSelection();
    }
}
