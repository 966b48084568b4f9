/*
 * Runs the main window. The constructor hooks up the scan-quota and current-user events, fills in
 * every status bar once, then opens the customer list. Each navigation command first asks the
 * current page, through CanLeaveCurrentViewAsync, whether it may be left. It then builds the next
 * page with CreatePage, starts that page's load without waiting for it, and assigns the page to
 * CurrentView. Each status bar (cloud sync, image progress, contact-sync busy, scan quota, mobile
 * inbox, license) is a set of observable properties rewritten by its own Refresh or Set method.
 * Background events are posted through the UI dispatcher before anything is refreshed.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Threading.Tasks;
using AI_CRM.Core.Domain.Entities;
using AI_CRM.Core.Domain.Enums;
using AI_CRM.Core.Domain.Results;
using AI_CRM.Core.Interfaces;
using AI_CRM.Core.MobileInbox.Verification;
using AI_CRM.Presentation.Abstractions;
using AI_CRM.Presentation.Services;
using AI_CRM.Presentation.ViewModels.Base;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;

namespace AI_CRM.Presentation.ViewModels;

public partial class MainViewModel : ViewModelBase
{
    /// <summary>
    /// Used in two ways: CreatePage gets a fresh scope for each page, and the manual-link service
    /// and customer filter state are looked up directly from the root provider.
    /// </summary>
    private readonly IServiceProvider _serviceProvider;
    private readonly ICloudSyncService _cloudSync;
    private readonly ISecureSettingsService _settings;
    private readonly ILicenseService _license;
    private readonly IFeatureGate _featureGate;
    private readonly IScanQuotaState _scanQuota;
    private readonly ICurrentUserService _currentUser;
    private readonly IUiDispatcher _uiDispatcher;
    private readonly IDialogService _dialogService;

    /// <summary>
    /// The page shown in the main content area. Every navigation method sets it, and
    /// CanLeaveCurrentViewAsync checks it for ILeaveGuard. The constructor sets it through
    /// NavigateToCustomerList, so it is non-null once construction finishes.
    /// </summary>
    [ObservableProperty]
    private ViewModelBase _currentView;

    /// <summary>クラウド同期が有効なときだけ表示するバー。</summary>
    [ObservableProperty]
    private bool _cloudSyncBarVisible;

    /// <summary>読み取り専用モードのとき警告色・先頭にロックアイコンで見た目を強調する。</summary>
    [ObservableProperty]
    private bool _isCloudReadOnly;

    /// <summary>
    /// RefreshCloudStatus sets the icon, text and background together, and only while the bar is
    /// enabled. When sync is disabled they keep their last values behind the hidden bar.
    /// </summary>
    [ObservableProperty]
    private string _cloudSyncIcon = string.Empty;

    [ObservableProperty]
    private string _cloudSyncText = string.Empty;

    [ObservableProperty]
    private string _cloudSyncBarBackground = "#F0FAF5";

    /// <summary>管理者（ロール=admin）かどうか。メニュー等の案内表示に使用（実際の権限はサービス/DB側で判定）。</summary>
    [ObservableProperty]
    private bool _isAdmin = true;

    /// <summary>サインイン中のユーザー名テキスト（サインインしている場合のみ）。</summary>
    [ObservableProperty]
    private string _currentUserText = string.Empty;

    /// <summary>
    /// True only when the current user has a display name that is not blank. It also decides
    /// whether CurrentUserText is filled or empty.
    /// </summary>
    [ObservableProperty]
    private bool _currentUserVisible;

    // ----- 画像のクラウド同期の進捗表示 -----
    [ObservableProperty]
    private bool _isImageSyncing;

    /// <summary>
    /// SetImageProgress writes this and ImageSyncTotal. RefreshCloudStatus shows them only while
    /// IsImageSyncing is true and the total is above zero.
    /// </summary>
    [ObservableProperty]
    private int _imageSyncCurrent;

    [ObservableProperty]
    private int _imageSyncTotal;

    /// <summary>連絡先同期などの処理中表示を出すか。</summary>
    [ObservableProperty]
    private bool _isContactSyncBusy;

    [ObservableProperty]
    private string _contactSyncBusyText = string.Empty;

    [ObservableProperty]
    private int _contactSyncBusyProgress;

    [ObservableProperty]
    private int _contactSyncBusyTotal;

    /// <summary>
    /// A computed property with no backing field, so nothing raises a change notification for it
    /// automatically.
    /// </summary>
    public bool ContactSyncBusyHasProgress => ContactSyncBusyTotal > 0;

    /// <summary>
    /// The generated ContactSyncBusyTotal setter calls this hook. Without the manual notification,
    /// bindings to ContactSyncBusyHasProgress would never update.
    /// </summary>
    partial void OnContactSyncBusyTotalChanged(int value)
    {
        OnPropertyChanged(nameof(ContactSyncBusyHasProgress));
    }

    /// <summary>
    /// Sets all four busy fields in one call. Calling SetContactSyncBusy(false) with the defaults
    /// clears the text and sets the total to 0, which also makes ContactSyncBusyHasProgress false.
    /// </summary>
    public void SetContactSyncBusy(bool busy, string text = "", int progress = 0, int total = 0)
    {
        IsContactSyncBusy = busy;
        ContactSyncBusyText = text;
        ContactSyncBusyProgress = progress;
        ContactSyncBusyTotal = total;
    }

    /// <summary>今月の読み取り回数（上限・残り）を表示するバー。</summary>
    [ObservableProperty]
    private bool _scanQuotaVisible;

    [ObservableProperty]
    private string _scanQuotaText = string.Empty;

    [ObservableProperty]
    private bool _scanQuotaIsLow;

    // ----- モバイル連絡先インポート：起動時スイープ結果 -----

    /// <summary>新着抽出が検出されたか。true のとき案内バーを出す。</summary>
    [ObservableProperty]
    private bool _mobileInboxBarVisible;

    [ObservableProperty]
    private string _mobileInboxIcon = string.Empty;

    [ObservableProperty]
    private string _mobileInboxText = string.Empty;

    [ObservableProperty]
    private string _mobileInboxBarBackground = "#FFF8E1";

    // ----- ライセンスの警告表示（オンライン再確認の期限） -----

    /// <summary>猶予期間中で、オンライン確認が必要なとき、または再確認期限まで 3 日以内のとき警告を出す。</summary>
    [ObservableProperty]
    private bool _licenseWarningVisible;

    [ObservableProperty]
    private string _licenseWarningText = string.Empty;

    /// <summary>オンライン確認が必要な重い警告なら赤、それ以外（期限が近い案内）は警告色。</summary>
    [ObservableProperty]
    private bool _licenseWarningIsError;

    /// <summary>
    /// The comparison in RefreshLicenseWarning is inclusive: with 3 grace days left the warning
    /// shows, with 4 it does not.
    /// </summary>
    private const int LicenseWarnDays = 3;

    public MainViewModel(
        IServiceProvider serviceProvider,
        ICloudSyncService cloudSync,
        ISecureSettingsService settings,
        ILicenseService license,
        IFeatureGate featureGate,
        IScanQuotaState scanQuota,
        ICurrentUserService currentUser,
        IUiDispatcher uiDispatcher,
        IDialogService dialogService)
    {
        _serviceProvider = serviceProvider;
        _cloudSync = cloudSync;
        _settings = settings;
        _license = license;
        _featureGate = featureGate;
        _scanQuota = scanQuota;
        _currentUser = currentUser;
        _uiDispatcher = uiDispatcher;
        _dialogService = dialogService;
        // The handlers are attached before the initial refresh calls, so a change raised from then
        // on still leads to a queued refresh.
        _scanQuota.Changed += OnScanQuotaChanged;
        _currentUser.CurrentUserChanged += OnCurrentUserChanged;
        RefreshCurrentUser();
        RefreshScanQuota();
        RefreshLicenseWarning();
        RefreshCloudStatus();
        // Calls the private helper instead of the command, because there is no previous page yet
        // that could refuse to be left.
        NavigateToCustomerList();
    }

    private void OnCurrentUserChanged(object? sender, EventArgs e)
    {
        // The refresh is queued on the UI dispatcher instead of running inline, so the bound
        // properties are always set on the dispatcher's thread, whatever thread raised the event.
        _uiDispatcher.Post(RefreshCurrentUser);
    }

    private void RefreshCurrentUser()
    {
        IsAdmin = _currentUser.IsAdmin;
        var name = _currentUser.CurrentUser?.DisplayName;
        CurrentUserVisible = !string.IsNullOrWhiteSpace(name);
        // A non-blank name produces the person icon, the name and the honorific. A null user or a
        // blank name hides the label and empties the text.
        CurrentUserText = CurrentUserVisible ? $"👤 {name} さん" : string.Empty;
    }

    /// <summary>ライセンス警告バーの表示を更新する。</summary>
    public void RefreshLicenseWarning()
    {
        var st = _license.GetStatus();
        // Only an active subscription (the plan with an online-check grace period) can show a
        // warning. Every other state and plan falls through to the hide at the end.
        if (st.State == LicenseState.Active && st.Plan == LicensePlan.Subscription)
        {
            // The online-check requirement takes priority over the day count and is the only case
            // shown as an error.
            if (st.NeedsOnlineCheck)
            {
                LicenseWarningIsError = true;
                LicenseWarningText = "ライセンスのオンライン確認が必要です。インターネットに接続してアプリを再起動してください（スキャン機能を一時停止しています）。";
                LicenseWarningVisible = true;
                return;
            }
            // Examples: 2 days left gives a warning with 2, and -3 is clamped by Math.Max so the
            // text shows 0 days. 5 days left falls through and hides the bar.
            if (st.GraceDaysRemaining <= LicenseWarnDays)
            {
                LicenseWarningIsError = false;
                LicenseWarningText = $"あと {Math.Max(st.GraceDaysRemaining, 0)} 日でオンライン再確認が必要です。ネット接続のうえアプリを起動してください。";
                LicenseWarningVisible = true;
                return;
            }
        }
        LicenseWarningVisible = false;
    }

    private void OnScanQuotaChanged(object? sender, EventArgs e)
    {
        // Posted to the UI dispatcher for the same reason as the current-user handler.
        _uiDispatcher.Post(RefreshScanQuota);
    }

    /// <summary>読み取り回数バーの表示を更新する。</summary>
    private void RefreshScanQuota()
    {
        (ScanQuotaVisible, ScanQuotaText, ScanQuotaIsLow) = ComputeScanQuotaBadge(_scanQuota.Remaining, _scanQuota.Limit, _scanQuota.Count);
    }

    /// <summary>バー表示を計算する。上限ありなら残り回数、上限なしなら今月の回数を出し、残りが 0 以下または上限の 10% 以下なら注意色にする。</summary>
    internal static (bool Visible, string Text, bool IsLow) ComputeScanQuotaBadge(int? remaining, int? limit, int? count)
    {
        // With a limit, the text shows the remaining count or, if that is unknown, just the limit.
        // Example: limit 100, remaining 10 gives "残り 10 / 100" and is marked low; remaining 11 is
        // not low.
        if (limit is not null)
        {
            var text = remaining is null
                ? $"今月の読み取り上限 {limit} 回"
                : $"今月の読み取り 残り {remaining} / {limit} 回";
            // limit.Value * 0.10 is a double, so the threshold can be fractional. Limit 15 gives
            // 1.5: remaining 1 is low, remaining 2 is not. Zero or negative remaining is always
            // low, and an unknown remaining is never low.
            var low = remaining is not null && (remaining.Value <= 0 || remaining.Value <= limit.Value * 0.10);
            return (true, text, low);
        }
        // The count is used only when there is no limit, and that case is never marked low.
        if (count is not null)
        {
            return (true, $"今月の読み取り {count} 回（上限なし）", false);
        }
        // When limit and count are both null, the bar is hidden.
        return (false, string.Empty, false);
    }

    /// <summary>
    /// Read from the feature gate each time the property is accessed. NavigateToIndividualEmailSend
    /// checks it before anything else.
    /// </summary>
    public bool CanUseMassEmail => _featureGate.IsEnabled(FeatureKey.MassEmail);

    /// <summary>クラウド同期状態バーの表示を最新化する。</summary>
    public void RefreshCloudStatus()
    {
        // The setting must equal "true", ignoring case, and the license must allow cloud sync. A
        // missing value or any other value counts as off.
        var enabled = string.Equals(_settings.Get("cloud_sync_enabled"), "true", StringComparison.OrdinalIgnoreCase)
            && _license.GetStatus().AllowsCloudSync;
        CloudSyncBarVisible = enabled;
        if (!enabled)
        {
            // Clears the read-only styling flag so the lock look does not linger. The other cloud
            // fields are left as they were.
            IsCloudReadOnly = false;
            return;
        }

        var status = _cloudSync.Status;
        // Set before the image-progress branch, so the read-only styling still applies while image
        // progress text is shown.
        IsCloudReadOnly = status.Mode == CloudSyncMode.ReadOnly;

        // Image progress overrides the mode text. Example: 3 of 10 images done shows "同期中（画像
        // 3/10）".
        if (IsImageSyncing && ImageSyncTotal > 0)
        {
            CloudSyncIcon = "⟳";
            CloudSyncText = $"同期中（画像 {ImageSyncCurrent}/{ImageSyncTotal}）";
            CloudSyncBarBackground = "#E3F2FD";
            return;
        }

        switch (status.Mode)
        {
            case CloudSyncMode.Normal:
                CloudSyncIcon = "✏";
                CloudSyncText = "編集中（このPC）";
                CloudSyncBarBackground = "#E8F5E9";
                break;
            case CloudSyncMode.ReadOnly:
                CloudSyncIcon = "👁";
                // Uses the lock owner's user name with an honorific if there is one. Otherwise it
                // uses the device name, and if that is blank too, a generic "other PC" label.
                var who = !string.IsNullOrWhiteSpace(status.LockInfo?.UserName)
                    ? status.LockInfo!.UserName + "さん"
                    : string.IsNullOrWhiteSpace(status.LockInfo?.DeviceName) ? "他のPC" : status.LockInfo!.DeviceName;
                // Converts the lock heartbeat from UTC to local time and shows it as hours and
                // minutes. The part is left out when there is no lock info.
                var since = status.LockInfo is null ? string.Empty : $"・最終更新 {status.LockInfo.HeartbeatAtUtc.ToLocalTime():HH:mm}";
                CloudSyncText = $"読み取り専用（{who}が編集中{since}）";
                CloudSyncBarBackground = "#FFF8E1";
                break;
            case CloudSyncMode.Blocked:
                CloudSyncIcon = "⚠";
                CloudSyncText = string.IsNullOrWhiteSpace(status.LastError) ? "競合あり（要確認）" : "競合あり: " + status.LastError;
                CloudSyncBarBackground = "#FDECEA";
                break;
            // Covers every other mode. A non-blank LastError is shown as an offline/error message;
            // otherwise the bar says sync is being prepared.
            default:
                if (!string.IsNullOrWhiteSpace(status.LastError))
                {
                    CloudSyncIcon = "⚠";
                    CloudSyncText = "オフライン／エラー（" + status.LastError + "）";
                    CloudSyncBarBackground = "#FDECEA";
                }
                else
                {
                    CloudSyncIcon = "⟳";
                    CloudSyncText = "同期の準備中…";
                    CloudSyncBarBackground = "#E3F2FD";
                }
                break;
        }
    }

    public void SetImageProgress((int done, int total) p)
    {
        ImageSyncCurrent = p.done;
        ImageSyncTotal = p.total;
        // Examples: (3,10) marks syncing. Both (10,10) and (0,0) clear it, so the bar goes back to
        // the mode text. The refresh runs last because RefreshCloudStatus reads these fields.
        IsImageSyncing = p.total > 0 && p.done < p.total;
        RefreshCloudStatus();
    }

    [RelayCommand]
    private void RefreshCloudStatusBar()
    {
        RefreshCloudStatus();
    }

    /// <summary>モバイル経由同期の起動時スイープ結果をバーに反映する。</summary>
    public void SetMobileInboxReport(SweepReport report)
    {
        // MobileInboxBanner.From computes the icon, text, background and visibility. The bar is
        // shown or hidden only after its contents are set.
        var banner = MobileInboxBanner.From(report);
        MobileInboxIcon = banner.Icon;
        MobileInboxText = banner.Text;
        MobileInboxBarBackground = banner.Background;
        MobileInboxBarVisible = banner.Visible;
    }

    /// <summary>読み取り専用モードのバーに出す「このPCで編集する（ロック引き取り）」。</summary>
    [RelayCommand]
    private async Task TakeOverLock()
    {
        var confirmed = await _dialogService.ConfirmAsync(
            "このPCで編集できるように切り替えます。\n\n他のPCで編集中の場合は、先にそのPCのAI-CRMを閉じてください（本当に別のPCが編集中のときに切り替えると、変更が競合することがあります）。\n\nこのPCで編集しますか？",
            "このPCで編集する",
            DialogIcon.Question);
        // Cancelling returns before the try block, so the finally refresh does not run and nothing
        // changes.
        if (!confirmed) return;
        try
        {
            // The lock is released first, then checkout is attempted. Checkout can only succeed
            // once no other holder is recorded.
            await _cloudSync.ForceUnlockAsync();
            // 引き取った直後にそのまま編集できるように、続けてチェックアウトまで試みる（失敗しても読み取り専用表示に戻すだけで致命的ではない）。
            var checkoutStatus = await _cloudSync.CheckoutAsync(null);
            // A warning appears only when checkout did not reach Writing and also reported an
            // error. A non-writing result without an error is silent, and the refreshed bar shows
            // the resulting state.
            if (checkoutStatus.Mode != CloudSyncMode.Normal && checkoutStatus.LastError is not null)
            {
                await _dialogService.WarnAsync(
                    $"編集モードへの切り替えに失敗しました。読み取り専用のまま続行します。\n\n{checkoutStatus.LastError}",
                    "このPCで編集する");
            }
        }
        catch (System.IO.IOException ex)
        {
            await _dialogService.WarnAsync("切り替えに失敗しました。\n\n" + ex.Message, "このPCで編集する");
        }
        catch (UnauthorizedAccessException ex)
        {
            await _dialogService.WarnAsync("切り替えに失敗しました。\n\n" + ex.Message, "このPCで編集する");
        }
        catch (InvalidOperationException ex)
        {
            await _dialogService.WarnAsync("切り替えに失敗しました。\n\n" + ex.Message, "このPCで編集する");
        }
        finally
        {
            // Runs on every path after confirmation, including the caught exceptions, so the bar
            // always shows the state after the attempt.
            RefreshCloudStatus();
        }
    }

    /// <summary>ページを離れる前・アプリを閉じる前の未保存確認。</summary>
    public async Task<bool> CanLeaveCurrentViewAsync(bool closingApp = false)
    {
        // A page that does not implement ILeaveGuard can always be left. A guarded page decides
        // for itself and receives closingApp as passed in.
        return CurrentView is not ILeaveGuard guard || await guard.ConfirmLeaveAsync(closingApp);
    }

    /// <summary>The scope of the page shown last; CreatePage disposes it before the next page.</summary>
    private IServiceScope? _pageScope;

    public T CreatePage<T>() where T : class
    {
        // A new scope for each call gives each page its own instances of scoped services; the
        // previous page's scope (and its DbContext) is disposed first.
        _pageScope?.Dispose();
        _pageScope = _serviceProvider.CreateScope();
        return (T)_pageScope.ServiceProvider.GetService(typeof(T))!;
    }

    [RelayCommand]
    private async Task NavigateToCustomerListAsync()
    {
        if (!await CanLeaveCurrentViewAsync()) return;
        NavigateToCustomerList();
    }

    /// <summary>
    /// Skips the leave check. The constructor and the command use it after the caller has already
    /// decided.
    /// </summary>
    private void NavigateToCustomerList()
    {
        var vm = CreatePage<ViewModels.Customers.CustomerListViewModel>();
        // The load task is discarded, so the page is shown at once while its data keeps loading.
        _ = vm.LoadAsync();
        CurrentView = vm;
    }

    [RelayCommand]
    private async Task NavigateToEventListAsync()
    {
        if (!await CanLeaveCurrentViewAsync()) return;
        var vm = CreatePage<ViewModels.Events.EventListViewModel>();
        _ = vm.LoadAsync();
        CurrentView = vm;
    }

    [RelayCommand]
    private async Task NavigateToMeetingRecordsAsync()
    {
        if (!await CanLeaveCurrentViewAsync()) return;
        var vm = CreatePage<ViewModels.Meetings.MeetingRecordListViewModel>();
        // Each page type starts loading through its own entry point: LoadAsync, a load command's
        // ExecuteAsync, or InitializeAsync.
        _ = vm.LoadRecordsCommand.ExecuteAsync(null);
        CurrentView = vm;
    }

    [RelayCommand]
    private async Task NavigateToImportAsync()
    {
        if (!await CanLeaveCurrentViewAsync()) return;
        NavigateToImportWizard();
    }

    public void NavigateToImportWizard()
    {
        var vm = CreatePage<ViewModels.Import.ImportWizardViewModel>();
        _ = vm.InitializeAsync();
        CurrentView = vm;
    }

    [RelayCommand]
    private async Task NavigateToMessageTemplatesAsync()
    {
        if (!await CanLeaveCurrentViewAsync()) return;
        NavigateToMessageTemplates();
    }

    /// <summary>
    /// Public helper with no leave check, for callers that have already handled that.
    /// </summary>
    public void NavigateToMessageTemplates()
    {
        var vm = CreatePage<ViewModels.Messages.MessageTemplateListViewModel>();
        _ = vm.LoadTemplatesCommand.ExecuteAsync(null);
        CurrentView = vm;
    }

    [RelayCommand]
    private async Task NavigateToIndividualEmailSend()
    {
        // The feature check comes before the leave check. A user without the feature gets the
        // upgrade notice and stays on the current page without being asked about unsaved changes.
        if (!CanUseMassEmail)
        {
            await _dialogService.InfoAsync(
                "この機能（一斉メール送信）は Solo プラン以上でご利用いただけます。\n\n設定画面の「ライセンス」からプランをアップグレードすると利用できます。",
                "アップグレードのご案内");
            return;
        }
        if (!await CanLeaveCurrentViewAsync()) return;
        var vm = CreatePage<ViewModels.Messages.IndividualEmailSendViewModel>();
        _ = vm.InitializeAsync();
        CurrentView = vm;
    }

    [RelayCommand]
    private async Task NavigateToMessageHistoryAsync()
    {
        if (!await CanLeaveCurrentViewAsync()) return;
        var vm = CreatePage<ViewModels.Messages.MessageHistoryViewModel>();
        _ = vm.LoadHistoriesCommand.ExecuteAsync(null);
        CurrentView = vm;
    }

    [RelayCommand]
    private async Task NavigateToCompanyListAsync()
    {
        if (!await CanLeaveCurrentViewAsync()) return;
        NavigateToCompanyList();
    }

    public void NavigateToCompanyList()
    {
        var vm = CreatePage<ViewModels.Companies.CompanyListViewModel>();
        _ = vm.LoadCompaniesCommand.ExecuteAsync(null);
        CurrentView = vm;
    }

    public void NavigateToCompanyEditor(int companyId)
    {
        var vm = CreatePage<ViewModels.Companies.CompanyEditorViewModel>();
        // An id of 0 opens an empty editor for a new company. Any other id loads that company
        // without waiting.
        if (companyId == 0) vm.InitForCreate();
        else _ = vm.LoadAsync(companyId);
        CurrentView = vm;
    }

    [RelayCommand]
    private async Task OpenManualAsync()
    {
        // Resolved from the root provider, not from a page scope.
        var linkService = (IManualLinkService)_serviceProvider.GetService(typeof(IManualLinkService))!;
        var result = await linkService.GetManualUrlAsync();
        // Treated as failure when Success is false or the URL is null or empty. The service's
        // message is shown, or a fixed fallback if it has none.
        if (!result.Success || string.IsNullOrEmpty(result.Url))
        {
            await _dialogService.InfoAsync(result.Message ?? "マニュアルを開けませんでした。", "マニュアル");
            return;
        }
        try
        {
            // UseShellExecute lets the operating system open the URL with its default handler. If
            // it cannot, Process.Start throws Win32Exception, which is caught below.
            Process.Start(new ProcessStartInfo(result.Url) { UseShellExecute = true });
        }
        catch (System.ComponentModel.Win32Exception)
        {
            await _dialogService.InfoAsync("ブラウザを起動できませんでした。", "マニュアル");
        }
    }

    [RelayCommand]
    private async Task NavigateToSettingsAsync()
    {
        // The settings page is assigned without any load call.
        if (!await CanLeaveCurrentViewAsync()) return;
        CurrentView = CreatePage<ViewModels.Settings.SettingsViewModel>();
    }

    /// <summary>設定画面を読み取り設定タブで開く。</summary>
    public void NavigateToScanSettings()
    {
        var vm = CreatePage<ViewModels.Settings.SettingsViewModel>();
        vm.ShowScanSettingsTab();
        CurrentView = vm;
    }

    /// <summary>
    /// Loads the detail before showing it. It is built in the current page's scope, so the page
    /// the back action returns to keeps its services.
    /// </summary>
    public async Task NavigateToCustomerDetailAsync(int customerId, Action? back)
    {
        var vm = _pageScope!.ServiceProvider.GetRequiredService<ViewModels.Customers.CustomerDetailViewModel>();
        await vm.LoadAsync(customerId, back);
        CurrentView = vm;
    }

    /// <summary>
    /// Shows a page the caller built, with no leave check.
    /// </summary>
    public void NavigateTo(ViewModelBase viewModel)
    {
        CurrentView = viewModel;
    }

    public void NavigateToImportedCustomers(int? eventId)
    {
        // The filter state comes from the root provider and is updated before
        // NavigateBackToCustomerList builds the list page. A null eventId is passed through
        // unchanged.
        var state = (ViewModels.Customers.CustomerListFilterState)_serviceProvider.GetService(typeof(ViewModels.Customers.CustomerListFilterState))!;
        state.ShowRecentImports(eventId);
        NavigateBackToCustomerList();
    }

    public void NavigateBackToCustomerList()
    {
        var vm = CreatePage<ViewModels.Customers.CustomerListViewModel>();
        // Uses RestoreStateAsync instead of LoadAsync, unlike NavigateToCustomerList, because this
        // path returns to the list rather than opening it fresh.
        _ = vm.RestoreStateAsync();
        CurrentView = vm;
    }
}
