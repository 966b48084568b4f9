/*
 * Shows message dialogs and maps their outcome to what each caller needs: ConfirmAsync turns Yes
 * into true, and ConfirmOrCancelAsync gives true, false, or null for anything else. Every entry
 * point goes through ShowCoreAsync. When called off the UI thread, it first re-runs itself there,
 * then picks an owner window. With an owner the dialog is modal. Without one it opens centred on
 * screen and in the taskbar, and the call waits until it closes. A dialog closed without a result
 * yields a default chosen from its button set.
 */
using Avalonia.Controls;
using AI_CRM.Desktop.Views.Dialogs;
using AI_CRM.Presentation.Abstractions;

namespace AI_CRM.Desktop.Services;

/// <summary>
/// IDialogService の Avalonia 実装。
///
/// スレッド対策: Avalonia の UI 操作は UI スレッドで行わなければならない。
/// UI スレッド外から呼ばれた場合は Dispatcher.UIThread.InvokeAsync で UI スレッドへ切り替える。
/// </summary>
public class AvaloniaDialogService : IDialogService
{
    public Task<DialogResult> ShowAsync(string message, string title,
        DialogButtons buttons = DialogButtons.Ok, DialogIcon icon = DialogIcon.Info)
        => ShowCoreAsync(message, title, buttons, icon);

    public async Task InfoAsync(string message, string title = "情報")
        => await ShowCoreAsync(message, title, DialogButtons.Ok, DialogIcon.Info);

    public async Task WarnAsync(string message, string title = "警告")
        => await ShowCoreAsync(message, title, DialogButtons.Ok, DialogIcon.Warning);

    public async Task ErrorAsync(string message, string title = "エラー")
        => await ShowCoreAsync(message, title, DialogButtons.Ok, DialogIcon.Error);

    public async Task<bool> ConfirmAsync(string message, string title, DialogIcon icon = DialogIcon.Question)
    {
        var result = await ShowCoreAsync(message, title, DialogButtons.YesNo, icon);
        // Any result other than Yes counts as false, including the No fallback for a window closed
        // without a choice.
        return result == DialogResult.Yes;
    }

    public async Task<bool?> ConfirmOrCancelAsync(string message, string title)
    {
        var result = await ShowCoreAsync(message, title, DialogButtons.YesNoCancel, DialogIcon.Question);
        // Cancel, and any other result, maps to null.
        return result switch
        {
            DialogResult.Yes => true,
            DialogResult.No => false,
            _ => null,
        };
    }

    /// <summary>
    /// Re-invoking itself through InvokeAsync runs the whole method again on the UI thread, where
    /// the CheckAccess test passes; awaiting the inner task hands the final result back to the
    /// original caller.
    /// </summary>
    private static async Task<DialogResult> ShowCoreAsync(string message, string title,
        DialogButtons buttons, DialogIcon icon)
    {
        // UI スレッドへディスパッチする（バックグラウンドスレッドから呼ばれる場合）
        if (!Avalonia.Threading.Dispatcher.UIThread.CheckAccess())
            return await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(
                () => ShowCoreAsync(message, title, buttons, icon));

        var owner = GetOwnerWindow();

        if (owner is null)
        {
            // オーナーなし（アプリ起動直後など）: 非モーダルで開き、閉じられるまで待つ
            var standaloneWindow = new MessageDialogWindow(message, title, buttons, icon)
            {
                WindowStartupLocation = WindowStartupLocation.CenterScreen,
                ShowInTaskbar = true,
            };
            // RunContinuationsAsynchronously keeps the code after the await from running inside
            // the Closed event handler.
            var tcs = new TaskCompletionSource<DialogResult?>(
                TaskCreationOptions.RunContinuationsAsynchronously);
            // Result is read when the window closes; TrySetResult does not throw if the task is
            // already complete.
            standaloneWindow.Closed += (_, _) => tcs.TrySetResult(standaloneWindow.Result);
            standaloneWindow.Show();
            var standaloneResult = await tcs.Task;
            return standaloneResult ?? Fallback(buttons);
        }

        // A dialog closed without a value comes back as null and is resolved by Fallback.
        var dialogResult = await new MessageDialogWindow(message, title, buttons, icon)
            .ShowDialog<DialogResult?>(owner);

        return dialogResult ?? Fallback(buttons);
    }

    /// <summary>
    /// Maps a missing result per button set: Ok for Ok only, No for YesNo, and Cancel for
    /// everything else. For example, a YesNoCancel dialog closed without a choice gives Cancel,
    /// which ConfirmOrCancelAsync turns into null.
    /// </summary>
    private static DialogResult Fallback(DialogButtons buttons) => buttons switch
    {
        DialogButtons.Ok => DialogResult.Ok,
        DialogButtons.YesNo => DialogResult.No,
        _ => DialogResult.Cancel,
    };

    /// <summary>
    /// IDialogService から呼ばれるため owner なし（起動直後・テスト等）もあり得る。null を返すとき ShowCoreAsync は非モーダルで開く。
    /// </summary>
    private static Window? GetOwnerWindow()
    {
        var lifetime = Avalonia.Application.Current?.ApplicationLifetime
            as Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime;

        // The owner is the active window, otherwise the main window; both can be null before any
        // window exists, which selects the non-modal path.
        return lifetime?.Windows.FirstOrDefault(w => w.IsActive) ?? lifetime?.MainWindow;
    }
}
