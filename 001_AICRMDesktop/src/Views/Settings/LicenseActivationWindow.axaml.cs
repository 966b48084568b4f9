/*
 * Hosts the license activation view model and closes when that model asks, handing its result back
 * as the window's dialog result; CreateStandalone builds the window centered and shown in the
 * taskbar.
 */
using AI_CRM.Presentation.ViewModels.Settings;
using Avalonia.Controls;

namespace AI_CRM.Desktop.Views.Settings;

/// <summary>
/// ライセンス認証ウィンドウ。
/// 認証結果（CloseRequested）を受けて閉じる。
/// </summary>
public partial class LicenseActivationWindow : Window
{
    public LicenseActivationWindow()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Chains to the parameterless constructor so the XAML is loaded before DataContext is set.
    /// </summary>
    public LicenseActivationWindow(LicenseActivationViewModel viewModel) : this()
    {
        DataContext = viewModel;

        // Assigning rather than subscribing replaces any handler set before, so only this window
        // gets closed.
        viewModel.CloseRequested = result =>
        {
            Close(result);
        };
    }

    /// <summary>
    /// 画面中央に表示し、タスクバーにも表示する独立ウィンドウを作成する。
    /// </summary>
    public static LicenseActivationWindow CreateStandalone(LicenseActivationViewModel viewModel) =>
        new(viewModel)
        {
            WindowStartupLocation = WindowStartupLocation.CenterScreen,
            ShowInTaskbar = true,
        };
}
