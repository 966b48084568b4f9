/*
 * Opens the window registered for a view model as a modal child of the main window and waits until
 * it closes.
 */
namespace AI_CRM.Presentation.Abstractions;

/// <summary>子ウィンドウ（モーダル）。</summary>
public interface IChildWindowService
{
    /// <summary>ViewModel に対応するウィンドウを開き、閉じたときの結果を返す。</summary>
    Task<bool?> ShowDialogAsync(object viewModel);
}
