/*
 * The windows of the start-up gates. They open before the main window exists, so they have no
 * owner; each call completes when its window closes.
 */
using AI_CRM.Presentation.ViewModels.Auth;
using AI_CRM.Presentation.ViewModels.Settings;

namespace AI_CRM.Presentation.Abstractions;

/// <summary>起動時に表示するウィンドウ（オーナーなし）。</summary>
public interface IStartupWindowService
{
    /// <summary>ライセンス認証ウィンドウを表示し閉じるまで待つ。続行できる（認証済み/CloseRequested(true)）なら true。</summary>
    Task<bool> ShowLicenseActivationAsync(LicenseActivationViewModel viewModel);

    /// <summary>ログインウィンドウを表示し閉じるまで待つ。ログインしたら true。</summary>
    Task<bool> ShowLoginAsync(LoginViewModel viewModel);

    /// <summary>スプラッシュを表示したまま work を実行し、終わったら閉じる。</summary>
    Task RunWithSplashAsync(SyncSplashViewModel viewModel, Func<Task> work);
}
