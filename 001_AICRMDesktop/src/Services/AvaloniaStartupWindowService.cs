/*
 * Shows the windows of the start-up gates before the main window exists. They have no owner, so
 * each is shown on its own, centred and scaled, and the call completes when it closes. The licence
 * and login results come from the view models' close requests; a licence window closed any other
 * way still continues when the key was activated.
 */
using Avalonia.Controls;
using AI_CRM.Desktop.Views.Auth;
using AI_CRM.Desktop.Views.Settings;
using AI_CRM.Presentation.Abstractions;
using AI_CRM.Presentation.ViewModels.Auth;
using AI_CRM.Presentation.ViewModels.Settings;

namespace AI_CRM.Desktop.Services;

/// <summary>IStartupWindowService の Avalonia 実装（オーナーなしのウィンドウ）。</summary>
public class AvaloniaStartupWindowService : IStartupWindowService
{
    private readonly AvaloniaUiScaleService _uiScale;

    public AvaloniaStartupWindowService(AvaloniaUiScaleService uiScale)
    {
        _uiScale = uiScale;
    }

    public async Task<bool> ShowLicenseActivationAsync(LicenseActivationViewModel viewModel)
    {
        var window = LicenseActivationWindow.CreateStandalone(viewModel);
        var result = false;
        // The window has just assigned its own close handler; it is kept and runs after the result
        // is noted.
        var closeWindow = viewModel.CloseRequested;
        viewModel.CloseRequested = ok =>
        {
            result = ok;
            closeWindow?.Invoke(ok);
        };
        await ShowAndWaitAsync(window);
        return result || viewModel.Activated;
    }

    public async Task<bool> ShowLoginAsync(LoginViewModel viewModel)
    {
        var window = new LoginWindow(viewModel);
        var result = false;
        viewModel.CloseRequested += ok => result = ok;
        await ShowAndWaitAsync(window);
        return result;
    }

    public async Task RunWithSplashAsync(SyncSplashViewModel viewModel, Func<Task> work)
    {
        var window = new SyncSplashWindow(viewModel);
        _uiScale.ApplyTo(window);
        window.Show();
        try
        {
            await work();
        }
        finally
        {
            window.Close();
        }
    }

    private Task ShowAndWaitAsync(Window window)
    {
        _uiScale.ApplyTo(window);
        var closed = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        window.Closed += (_, _) => closed.TrySetResult();
        window.Show();
        return closed.Task;
    }
}
