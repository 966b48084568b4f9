/*
 * Code-behind for the template editor that turns a left press plus movement on a placeholder chip
 * into a text drag, and copies a chip's text to the clipboard on double-tap with a short
 * confirmation. Dropped text goes into the body box at the point under the cursor. _dragStart,
 * _pressedPlaceholder and _pressEvent carry state from the press handler to the move handler. Attachment removal
 * is passed to the view model's command.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.VisualTree;
using AI_CRM.Desktop.Services;
using AI_CRM.Presentation.Abstractions;
using AI_CRM.Presentation.ViewModels.Messages;

namespace AI_CRM.Desktop.Views.Messages;

public partial class MessageTemplateEditorView : UserControl
{
    private readonly IClipboardService _clipboard = new AvaloniaClipboardService();

    // placeholder chip の drag-and-drop 制御用
    private Point  _dragStart;
    private string? _pressedPlaceholder;
    /// <summary>The press that may start a drag; DoDragDropAsync takes the press event.</summary>
    private PointerPressedEventArgs? _pressEvent;
    /// <summary>
    /// A drag starts only after the pointer moves this far on either axis, so small jitter during a
    /// click or double-click is ignored.
    /// </summary>
    private const double DragThreshold = 4.0;

    public MessageTemplateEditorView()
    {
        InitializeComponent();

        // 本文テキストボックスをドロップ受け入れに設定
        DragDrop.SetAllowDrop(BodyTextBox, true);
        BodyTextBox.AddHandler(DragDrop.DragOverEvent, BodyTextBox_DragOver);
        BodyTextBox.AddHandler(DragDrop.DropEvent,     BodyTextBox_Drop);
    }

    /// <summary>
    /// Null when DataContext is unset or of another type.
    /// </summary>
    private MessageTemplateEditorViewModel? Vm => DataContext as MessageTemplateEditorViewModel;

    // ── プレースホルダー chip: 左クリック中のみドラッグ開始 ──

    private void Placeholder_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // 左ボタンが押されているときだけドラッグを待つ
        if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed) return;
        _dragStart          = e.GetPosition(this);
        // Each chip's DataContext is its placeholder string. If it is not a string, the result is
        // null and PointerMoved does nothing.
        _pressedPlaceholder = GetPlaceholderText(sender);
        _pressEvent = e;
    }

    private async void Placeholder_PointerMoved(object? sender, PointerEventArgs e)
    {
        if (_pressedPlaceholder == null) return;
        if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed) return; // 念のためガード
        var pos = e.GetPosition(this);
        // Movement on one axis is enough. For example, 5 across and 0 down from the press point
        // starts a drag.
        if (Math.Abs(pos.X - _dragStart.X) < DragThreshold &&
            Math.Abs(pos.Y - _dragStart.Y) < DragThreshold) return;

        var ph = _pressedPlaceholder;
        var press = _pressEvent!;
        // The field is cleared before awaiting, so moves during the drag cannot start a second
        // one.
        _pressedPlaceholder = null; // ドラッグは一度だけ開始する
        var data = new DataTransfer();
        data.Add(DataTransferItem.CreateText(ph));
        await DragDrop.DoDragDropAsync(press, data, DragDropEffects.Copy);
    }

    // ダブルクリックで直接コピー
    private async void Placeholder_DoubleTapped(object? sender, TappedEventArgs e)
    {
        var ph = GetPlaceholderText(sender);
        if (ph == null) return;
        // Clears any pending press so this double-click cannot later turn into a drag.
        _pressedPlaceholder = null; // 念のため ドラッグ状態をクリア
        e.Handled = true;
        await _clipboard.SetTextAsync(ph);
        await ShowCopiedFeedbackAsync();
    }

    private static string? GetPlaceholderText(object? sender) =>
        (sender as Control)?.DataContext as string;

    private async Task ShowCopiedFeedbackAsync()
    {
        CopiedFeedback.IsVisible = true;
        await Task.Delay(1500);
        CopiedFeedback.IsVisible = false;
    }

    // ── ドロップ受け入れ ──

    private void BodyTextBox_DragOver(object? sender, DragEventArgs e)
    {
        // Only text payloads get Copy. Anything else gets None, which refuses the drop.
        e.DragEffects = e.DataTransfer.Contains(DataFormat.Text)
            ? DragDropEffects.Copy
            : DragDropEffects.None;
        e.Handled = true;
    }

    private void BodyTextBox_Drop(object? sender, DragEventArgs e)
    {
        var text = e.DataTransfer.TryGetText();
        if (string.IsNullOrEmpty(text)) return;
        e.Handled = true;

        var body     = BodyTextBox.Text ?? string.Empty;
        // Falls back to the caret if no presenter is found. For example, with body "Hello", a drop
        // on the trailing half of 'o' gives 5, which inserts at the end.
        var insertAt = GetCharacterIndexFromPoint(e) ?? BodyTextBox.CaretIndex;
        insertAt     = Math.Clamp(insertAt, 0, body.Length);

        BodyTextBox.Text       = body.Insert(insertAt, text);
        // Places the caret just after the inserted text.
        BodyTextBox.CaretIndex = insertAt + text.Length;
        BodyTextBox.Focus();
    }

    /// <summary>TextBox 内のドロップ座標から文字インデックスを取る。</summary>
    private int? GetCharacterIndexFromPoint(DragEventArgs e)
    {
        var presenter = BodyTextBox.FindDescendantOfType<Avalonia.Controls.Presenters.TextPresenter>();
        if (presenter == null) return null;

        var pos    = e.GetPosition(presenter);
        // TextPosition already counts a trailing-half hit as the point after the character.
        return presenter.TextLayout.HitTestPoint(pos).TextPosition;
    }

    // ── 添付削除 ──

    private void RemoveAttachmentButton_Click(object? sender, RoutedEventArgs e)
    {
        var vm = Vm;
        if (vm == null) return;
        // Each row's button inherits that row's AttachmentItemVm as its DataContext.
        if (sender is Control c && c.DataContext is AttachmentItemVm attachment)
        {
            vm.RemoveAttachmentCommand.Execute(attachment);
        }
    }
}
