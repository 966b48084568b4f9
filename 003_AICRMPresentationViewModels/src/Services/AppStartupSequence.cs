/*
 * Runs the start of the app before the main window and its background work after it. The gates go
 * in order: database (a staged restore swapped in, V1 backup, migrations), licence, login, and the
 * first download from the cloud vault; any gate refusing ends the start. Once the main window is
 * up, timed loops keep the vault lock alive, pull images, sweep the mobile inbox, check the licence
 * and send queued mail, handing their results to the main view model on the UI thread. On exit the
 * loops stop and the vault is checked in with a bounded wait. Scoped services always come from a
 * scope opened here, since this class lives as a singleton.
 */
using System.Diagnostics;
using AI_CRM.Core.Domain.Entities;
using AI_CRM.Core.Domain.Enums;
using AI_CRM.Core.Domain.Results;
using AI_CRM.Core.Interfaces;
using AI_CRM.Core.Interfaces.MobileInbox;
using AI_CRM.Presentation.Abstractions;
using AI_CRM.Presentation.ViewModels;
using AI_CRM.Presentation.ViewModels.Auth;
using AI_CRM.Presentation.ViewModels.Settings;
using Microsoft.Extensions.DependencyInjection;

namespace AI_CRM.Presentation.Services;

/// <summary>起動ゲート（DB→ライセンス→ログイン→初回DL）、常駐処理、終了処理。</summary>
public sealed class AppStartupSequence : IDisposable
{
    private readonly IServiceProvider _services;
    private readonly IServiceScopeFactory _scopes;
    private readonly ISecureSettingsService _settings;
    private readonly ILicenseService _license;
    private readonly ICloudSyncService _cloudSync;
    private readonly ICurrentUserService _currentUser;
    private readonly IStartupWindowService _windows;
    private readonly IUiDispatcher _ui;
    private readonly IDialogService _dialog;
    private readonly CancellationTokenSource _stop = new();
    private readonly List<Task> _loops = new();
    private bool _disposed;

    /// <summary>マイグレーション前に V1 の DB をバックアップするか。</summary>
    public bool CreateV1BackupBeforeMigration { get; set; }

    public AppStartupSequence(IServiceProvider services, IServiceScopeFactory scopes, ISecureSettingsService settings,
        ILicenseService license, ICloudSyncService cloudSync, ICurrentUserService currentUser,
        IStartupWindowService windows, IUiDispatcher ui, IDialogService dialog)
    {
        _services = services;
        _scopes = scopes;
        _settings = settings;
        _license = license;
        _cloudSync = cloudSync;
        _currentUser = currentUser;
        _windows = windows;
        _ui = ui;
        _dialog = dialog;
    }

    /// <summary>
    /// 起動ゲートを順に通す。どこかで断られたら false（メイン画面を出さずに終了する）。
    /// A gate that fails with an exception is reported and also ends the start.
    /// </summary>
    public async Task<bool> RunStartupGatesAsync()
    {
        try
        {
            return await RunGatesAsync();
        }
        catch (Exception ex)
        {
            await _dialog.ErrorAsync("起動の準備に失敗しました。\n\n" + ex.Message);
            return false;
        }
    }

    private async Task<bool> RunGatesAsync()
    {
        bool restored;
        using (var scope = _scopes.CreateScope())
        {
            var maintenance = scope.ServiceProvider.GetRequiredService<IStartupMaintenanceService>();
            restored = maintenance.ApplyPendingRestore();
            await maintenance.PrepareDatabaseAsync(CreateV1BackupBeforeMigration);
            maintenance.CleanTempFolders();
        }

        // 試用期間中も起動できる。それ以外で起動できない状態ならライセンス認証を求める。
        if (!_license.GetStatus().CanRunApp
            && !await _windows.ShowLicenseActivationAsync(_services.GetRequiredService<LicenseActivationViewModel>()))
            return false;

        using (var scope = _scopes.CreateScope())
        {
            if (await scope.ServiceProvider.GetRequiredService<IUserAccountRepository>().CountActiveAsync() > 0)
            {
                if (!await _windows.ShowLoginAsync(scope.ServiceProvider.GetRequiredService<LoginViewModel>()))
                    return false;
            }
            else
            {
                // メンバー未登録（1 人で使う PC）では、その PC の持ち主を保存しない管理者としてサインインする。
                _currentUser.SignIn(new UserAccount { Role = UserRole.Admin });
            }
        }

        if (string.Equals(_settings.Get("cloud_sync_enabled"), "true", StringComparison.OrdinalIgnoreCase)
            && !string.IsNullOrWhiteSpace(_settings.Get("cloud_vault_path"))
            && _license.GetStatus().AllowsCloudSync)
        {
            var splash = _services.GetRequiredService<SyncSplashViewModel>();
            var progress = new Progress<(int done, int total)>(p => _ui.Post(() =>
            {
                splash.IsIndeterminate = p.total <= 0;
                (splash.Progress, splash.Total) = p;
            }));
            // 復元直後は保管庫から取得せず、復元した DB を保管庫へ公開する。
            await _windows.RunWithSplashAsync(splash, restored
                ? () => _cloudSync.PublishRestoredDbAsync(progress)
                : () => _cloudSync.CheckoutAsync(progress));
        }
        return true;
    }

    /// <summary>メイン画面の表示後に常駐処理を始める。</summary>
    public void StartBackgroundTasks()
    {
        var main = _services.GetRequiredService<MainViewModel>();
        var imageProgress = new Progress<(int done, int total)>(p => _ui.Post(() => main.SetImageProgress(p)));
        _loops.Add(Task.Run(() => _cloudSync.SyncImagesAsync(imageProgress, _stop.Token)));
        Every(TimeSpan.FromMinutes(1), async ct =>
        {
            await _cloudSync.HeartbeatAsync(ct);
            _ui.Post(main.RefreshCloudStatus);
        });
        Every(TimeSpan.FromMinutes(1), async ct =>
        {
            await _services.GetRequiredService<IMobileHandshakeService>().RespondToWaitingDevicesAsync(ct);
            using var scope = _scopes.CreateScope();
            var report = await scope.ServiceProvider.GetRequiredService<IMobileInboxSweepService>()
                .SweepOnceAsync(cancellationToken: ct);
            _ui.Post(() => main.SetMobileInboxReport(report));
        });
        Every(TimeSpan.FromHours(6), async ct =>
        {
            await _services.GetRequiredService<ILicenseHeartbeatService>().CheckAsync(ct);
            _ui.Post(main.RefreshLicenseWarning);
        });
        Every(TimeSpan.FromMinutes(5), async ct =>
        {
            using var scope = _scopes.CreateScope();
            await scope.ServiceProvider.GetRequiredService<IStartupMaintenanceService>().SendQueuedEmailsAsync(ct);
        });
    }

    /// <summary>
    /// Runs the tick at once and then at each interval until exit, on the thread pool. A failed
    /// round is traced and the next round runs as usual.
    /// </summary>
    private void Every(TimeSpan interval, Func<CancellationToken, Task> tick)
    {
        var ct = _stop.Token;
        _loops.Add(Task.Run(async () =>
        {
            using var timer = new PeriodicTimer(interval);
            do
            {
                try
                {
                    await tick(ct);
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    Trace.TraceWarning($"常駐処理に失敗しました: {ex}");
                }
            } while (await timer.WaitForNextTickAsync(ct));
        }, ct));
    }

    /// <summary>
    /// UI スレッドから同期的に呼ぶ。常駐処理を止め、ロックを持っていればチェックインする
    /// （UI スレッドを塞がないようスレッドプールで実行し、待つのは一定時間まで）。
    /// </summary>
    public void RunExitSequence()
    {
        _stop.Cancel();
        try { Task.WaitAll([.. _loops], TimeSpan.FromSeconds(5)); }
        catch (AggregateException) { }
        if (_cloudSync.Status.Mode != CloudSyncMode.Normal) return;
        try { Task.Run(() => _cloudSync.CheckinAsync()).Wait(TimeSpan.FromSeconds(20)); }
        catch (AggregateException ex) { Trace.TraceWarning($"チェックインに失敗しました: {ex}"); }
    }

    /// <summary>ホストの破棄と App.OnExit の両方から呼ばれるため、2 回目以降は何もしない。</summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _stop.Cancel();
        _stop.Dispose();
    }
}
