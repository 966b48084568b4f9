/*
 * Implemented by a page that may hold work the user would lose; the main view model asks it
 * before switching pages or closing the app.
 */
namespace AI_CRM.Presentation.ViewModels.Base;

/// <summary>画面を離れる前の確認。</summary>
public interface ILeaveGuard
{
    /// <summary>離れてよければ true。<paramref name="closingApp"/> はアプリ終了時に true。</summary>
    Task<bool> ConfirmLeaveAsync(bool closingApp = false);
}
