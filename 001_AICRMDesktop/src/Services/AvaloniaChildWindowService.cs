/*
 * Opens a modal child window for a view model by looking up the view model's exact runtime type in
 * a table of window factories. It applies the UI scale service to the new window and shows it
 * owned by the main window. The returned task completes with the window's bool? result when it
 * closes. An unregistered view model type or a missing main window throws
 * InvalidOperationException before any window is created.
 */
using Avalonia.Controls;
using AI_CRM.Desktop.Views.Auth;
using AI_CRM.Desktop.Views.Customers;
using AI_CRM.Desktop.Views.Import;
using AI_CRM.Desktop.Views.Settings;
using AI_CRM.Presentation.Abstractions;
using AI_CRM.Presentation.ViewModels.Auth;
using AI_CRM.Presentation.ViewModels.Customers;
using AI_CRM.Presentation.ViewModels.Import;
using AI_CRM.Presentation.ViewModels.Settings;

namespace AI_CRM.Desktop.Services;

/// <summary>
/// PresentationLocator.ChildWindow の Avalonia 実装。
/// ViewModel 型 → Window の対応テーブルで運用する。
/// 新しいモーダルウィンドウを追加した際にはこのテーブルにも登録すること。
/// </summary>
public class AvaloniaChildWindowService : IChildWindowService
{
    private readonly AvaloniaUiScaleService _uiScale;

    // キー: ViewModel の型オブジェクト（typeof(T)）。
    // type.Name は難読化で変わるので Type オブジェクトを直接キーに使う。
    private readonly Dictionary<Type, Func<object, Window>> _windowFactories = new()
    {
        [typeof(DuplicateMergeViewModel)] = vm => new DuplicateMergeWindow((DuplicateMergeViewModel)vm),
        [typeof(SnsFollowViewModel)] = vm => new SnsFollowDialog((SnsFollowViewModel)vm),
        [typeof(LicenseActivationViewModel)] = vm => new LicenseActivationWindow((LicenseActivationViewModel)vm),
        [typeof(LoginViewModel)] = vm => new LoginWindow((LoginViewModel)vm),
        [typeof(CustomerDetailViewModel)] = vm => new CustomerDetailWindow((CustomerDetailViewModel)vm),
    };

    public AvaloniaChildWindowService(AvaloniaUiScaleService uiScale)
    {
        _uiScale = uiScale;
    }

    public async Task<bool?> ShowDialogAsync(object viewModel)
    {
        // The lookup uses the exact runtime type, so a subclass of a registered view model finds
        // no entry and throws.
        if (!_windowFactories.TryGetValue(viewModel.GetType(), out var createWindow))
            throw new InvalidOperationException(
                $"ViewModel 型 {viewModel.GetType().Name} に対応するウィンドウが AvaloniaChildWindowService に登録されていません。");

        var lifetime = Avalonia.Application.Current?.ApplicationLifetime
            as Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime;

        if (lifetime?.MainWindow is null)
            throw new InvalidOperationException("MainWindow が存在しないため子ウィンドウを表示できません。");

        // The factory casts the object to the type it was registered under, and the lookup above
        // guarantees that type matches.
        var window = createWindow(viewModel);
        _uiScale.ApplyTo(window);
        // The owner is always the main window, even when another child window is active.
        return await window.ShowDialog<bool?>(lifetime.MainWindow);
    }
}
