/*
 * Boots the app by taking a single-instance guard, then building and starting a generic host from
 * ConfigureServices and running an async startup sequence before the main window appears. The host
 * and AppStartupSequence are kept in fields so OnExit can run the exit sequence, stop the host
 * within 8 seconds and dispose everything. Unhandled UI-thread and unobserved task exceptions are
 * logged or reported instead of ending the process.
 */
using System;
using System.Diagnostics;
using System.IO;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using AI_CRM.Core.Services;
using AI_CRM.Presentation;
using AI_CRM.Presentation.Abstractions;
using AI_CRM.Presentation.Services;
using AI_CRM.Services;
using AI_CRM.Services.Platform;
using AI_CRM.Desktop.Services;
using AI_CRM.Desktop.ViewModels.Spike;
using AI_CRM.Desktop.Views.Auth;
using AI_CRM.Desktop.Views.Dialogs;
using AI_CRM.Desktop.Views.Settings;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace AI_CRM.Desktop;

public class App : Application
{
    private IHost? _host;
    private ISingleInstanceGuard? _singleInstanceGuard;
    private AppStartupSequence? _startup;

    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);
    }

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            _singleInstanceGuard = new DesktopSingleInstanceGuard();
            // The guard is taken before the host is built, so a second copy waits up to 8 seconds
            // and, on failure, shows only a message window, never starting services or opening the
            // database; OnExit is not hooked on that path.
            if (!_singleInstanceGuard.TryAcquire(TimeSpan.FromSeconds(8)))
            {
                desktop.MainWindow = MessageDialogWindow.CreateStandalone(
                    "えにし 〜お客様ノート〜 はすでに起動しています。", "えにし 〜お客様ノート〜");
                base.OnFrameworkInitializationCompleted();
                return;
            }

            Dispatcher.UIThread.UnhandledException += OnDispatcherUnhandledException;
            System.Threading.Tasks.TaskScheduler.UnobservedTaskException += OnUnobservedTaskException;

            var builder = Host.CreateDefaultBuilder()
                .ConfigureServices(ConfigureServices);

            _host = builder.Build();
            _host.Start();
            // A SIGTERM (Linux) stops only the host and keeps the process alive, so the windows
            // are shut down with it; OnExit then runs as for a normal close.
            _host.Services.GetRequiredService<IHostApplicationLifetime>().ApplicationStopping
                .Register(() => Dispatcher.UIThread.Post(() => desktop.Shutdown()));

            desktop.Exit += OnExit;

            // Not awaited, since the method is async void, so framework initialization completes
            // while the gates are still running.
            RunStartupSequenceAsync(desktop);
        }

        base.OnFrameworkInitializationCompleted();
    }

    private async void RunStartupSequenceAsync(IClassicDesktopStyleApplicationLifetime desktop)
    {
        // 起動ゲート（ライセンス→ログイン→初回DL）の間はウィンドウを閉じても自動終了させない。
        desktop.ShutdownMode = ShutdownMode.OnExplicitShutdown;

        _startup = _host!.Services.GetRequiredService<AppStartupSequence>();
        _startup.CreateV1BackupBeforeMigration = true;

        // A false result ends the app before any main window exists; OnExit still runs the exit
        // sequence and stops the started host.
        if (!await _startup.RunStartupGatesAsync())
        {
            desktop.Shutdown();
            return;
        }

        var main = _host.Services.GetRequiredService<MainWindow>();
        _host.Services.GetRequiredService<AvaloniaUiScaleService>().ApplyTo(main);
        desktop.MainWindow = main;
        main.Show();
        // メイン表示後は、最後のウィンドウを閉じた時点で終了する。
        desktop.ShutdownMode = ShutdownMode.OnLastWindowClose;
        _startup.StartBackgroundTasks();
    }

    private void OnDispatcherUnhandledException(object? sender, DispatcherUnhandledExceptionEventArgs args)
    {
        // Marking the exception handled keeps the app running; each step catches
        // InvalidOperationException, which includes ObjectDisposedException, so a disposed host
        // falls back to tracing instead of throwing from inside the handler.
        args.Handled = true;
        try
        {
            _host?.Services.GetService<ILogger<App>>()?.LogError(args.Exception, "UI スレッドで未処理例外が発生しました");
        }
        catch (InvalidOperationException)
        {
        }

        try
        {
            _host?.Services.GetRequiredService<IDialogService>().ErrorAsync(
                "予期しないエラーが発生しました。\n\n" + args.Exception.Message, "エラー");
        }
        catch (InvalidOperationException)
        {
            Trace.TraceError($"未処理例外（通知不可）: {args.Exception}");
        }
    }

    private static void OnUnobservedTaskException(object? sender, System.Threading.Tasks.UnobservedTaskExceptionEventArgs args)
    {
        // Observing the exception stops the runtime from escalating it; the handler is static and
        // only traces, so it works even after the host is gone.
        args.SetObserved();
        Trace.TraceError($"未観測のタスク例外: {args.Exception}");
    }

    internal void ConfigureServices(IServiceCollection services)
    {
        var dbPath = Path.Combine(AppDataPath.GetDir(), "aicrm.db");

        // AI-CRM.Services の集約拡張メソッドで Core/Presentation/Services を一括登録
        services.AddAiCrmCore(dbPath);
        services.AddAiCrmViewModels();
        services.AddPlatformServices();

        // Presentation 層が要求する抽象（AddSingleton<I…, …>() 記法）
        services.AddSingleton<IDialogService, AvaloniaDialogService>();
        services.AddSingleton<IFilePickerService, AvaloniaFilePickerService>();
        services.AddSingleton<IClipboardService, AvaloniaClipboardService>();
        services.AddSingleton<IUiDispatcher, AvaloniaUiDispatcher>();
        services.AddSingleton<IAppLifetime, AvaloniaAppLifetime>();
        services.AddSingleton<IChildWindowService, AvaloniaChildWindowService>();
        services.AddSingleton<IStartupWindowService, AvaloniaStartupWindowService>();

        services.AddSingleton<AvaloniaUiScaleService>();
        // The interface resolves to the same singleton as the concrete type, so the object applied
        // to the main window and the one other services receive are identical.
        services.AddSingleton<IUiScaleService>(serviceProvider => serviceProvider.GetRequiredService<AvaloniaUiScaleService>());

        // MainWindow is a singleton while the startup windows are transient, so each resolution
        // gets a fresh window.
        services.AddSingleton<MainWindow>();
        services.AddTransient<LicenseActivationWindow>();
        services.AddTransient<LoginWindow>();
        services.AddTransient<SyncSplashWindow>();

        // Spike
        services.AddTransient<DataGridSpikeViewModel>();
        services.AddTransient<MarkdownSpikeViewModel>();
    }

    private void OnExit(object? sender, ControlledApplicationLifetimeExitEventArgs e)
    {
        try
        {
            if (_host is not null)
            {
                _startup?.RunExitSequence();

                // GUI スレッドでブロック待機するため、StopAsync の継続をスレッドプールで走らせてから待つ。
                try
                {
                    // If stopping takes longer than 8 seconds the wait returns false and the host
                    // is disposed anyway; a faulted stop surfaces as AggregateException and is
                    // ignored.
                    System.Threading.Tasks.Task.Run(() => _host.StopAsync())
                        .Wait(TimeSpan.FromSeconds(8));
                }
                catch (AggregateException)
                {
                }

                _host.Dispose();
            }
        }
        finally
        {
            // Runs even if the exit sequence or dispose throws, so the single-instance guard is
            // released; it is disposed only when the guard object implements IDisposable.
            _startup?.Dispose();
            (_singleInstanceGuard as IDisposable)?.Dispose();
        }
    }
}
