/*
 * Backs the settings screen by loading every stored setting into bindable properties at
 * construction and writing them back. Values are saved either all at once by SaveAll or key by key
 * from the generated property-change hooks. Commands cover mail, contact sync, the cloud vault,
 * the mobile inbox, licences, updates, master lists and database backup. All persistent values
 * pass through one string key/value store. The _settingsLoaded and _suppressScaleApply flags stop
 * the loading pass from echoing values back. Long-running commands block re-entry with a busy
 * flag, report through StatusMessage or their own status text, and clear the flag in finally.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using AI_CRM.Core.Domain.Enums;
using AI_CRM.Core.Domain.Results;
using AI_CRM.Core.Interfaces;
using AI_CRM.Core.Services;
using AI_CRM.Presentation.Abstractions;
using AI_CRM.Presentation.ViewModels.Base;
using AI_CRM.Presentation.ViewModels.Customers;

namespace AI_CRM.Presentation.ViewModels.Settings;

public partial class SettingsViewModel : ViewModelBase
{
    /// <summary>
    /// Single string key/value store behind every persisted setting here; every value is read and
    /// written as a string, and a missing key reads as null.
    /// </summary>
    private readonly ISecureSettingsService _settings;
    private readonly IGoogleContactsService _googleContactsService;
    private readonly IAppleContactsService _appleContactsService;
    /// <summary>
    /// Used only by BulkSetSegmentAsync for the bulk segment update.
    /// </summary>
    private readonly Core.Services.CustomerService _customerService;
    private readonly IUiScaleService _uiScale;
    private readonly IUpdateService _updateService;
    private readonly ILicenseService _licenseService;
    private readonly ISubscriptionPortalService _portalService;
    private readonly ILicenseRetrievalService _licenseRetrievalService;
    private readonly ICloudSyncService _cloudSync;
    private readonly ICloudFolderService _cloudFolders;
    private readonly ICurrentUserService _currentUser;
    private readonly IFeatureGate _featureGate;
    private readonly IMailRelayClient _mailRelayClient;
    private readonly IKanaBackfillService _kanaBackfillService;
    private readonly IScanFolderResolver _scanFolderResolver;
    private readonly IDialogService _dialogService;
    private readonly IFilePickerService _filePicker;
    private readonly IAppLifetime _appLifetime;
    private readonly Core.Interfaces.MobileInbox.IMobileInboxStatusDescriber _mobileInboxStatus;
    private readonly Core.Interfaces.MobileInbox.IMobileInboxDeviceMaintenance _mobileInboxMaintenance;
    private readonly ISmtpSetupService _smtpSetup;
    /// <summary>
    /// Clock for the mobile inbox check timing and timestamps; the constructor uses the system
    /// clock when none is passed.
    /// </summary>
    private readonly TimeProvider _time;

    /// <summary>
    /// Fallback returned by BuildSignupUrl when the SignupUrlSetting key is missing or blank.
    /// </summary>
    private const string DefaultSignupUrl = "https://enishi.valvaren.example/signup";

    /// <summary>
    /// Settings key whose trimmed value, when not blank, replaces DefaultSignupUrl.
    /// </summary>
    private const string SignupUrlSetting = "subscription_signup_url";

    /// <summary>
    /// Computed once in the constructor: true only when the team-management feature is enabled and
    /// the current user is an admin.
    /// </summary>
    [ObservableProperty] private bool _showTeamSettings;

    /// <summary>
    /// Child view models shown on their own tabs; the constructor starts their initial loads.
    /// </summary>
    public TeamUsersViewModel TeamUsersVm { get; }
    public AuditLogViewModel AuditLogVm { get; }
    public TagManagementViewModel TagManagementVm { get; }
    public SnsOtherCleanupViewModel SnsOtherCleanupVm { get; }

    public string AppVersionDisplay { get; }
    public string DeveloperName { get; }
    public string CopyrightText { get; }
    /// <summary>
    /// Fingerprint read once at construction; it does not change while the screen is open.
    /// </summary>
    public string MachineId { get; }

    public CustomerListColumnSettings ColumnSettings { get; }

    /// <summary>
    /// Moves the bound tab selection to the scan settings tab.
    /// </summary>
    public void ShowScanSettingsTab()
    {
        SelectedSettingsTabIndex = ScanSettingsTabIndex;
    }

    /// <summary>
    /// Set only while LoadSettings copies the current scale into UiScalePercent, so
    /// OnUiScalePercentChanged does not push the same scale back to the service.
    /// </summary>
    private bool _suppressScaleApply;

    /// <summary>
    /// Busy flag for CheckForUpdateAsync; a second call while it is true returns at once.
    /// </summary>
    [ObservableProperty] private bool _isCheckingUpdate;

    [ObservableProperty] private bool _hasUpdate;
    [ObservableProperty] private string _updateStatus = string.Empty;

    /// <summary>
    /// Both of these are written only by RefreshLicenseStatus.
    /// </summary>
    [ObservableProperty] private string _licenseStatusText = string.Empty;
    [ObservableProperty] private bool _isLicensed;

    [ObservableProperty] private bool _canManageSubscription;

    [ObservableProperty] private string _licenseKeyInput = string.Empty;

    /// <summary>
    /// Always the inverse of IsLicensed after RefreshLicenseStatus; it starts true until the first
    /// refresh.
    /// </summary>
    [ObservableProperty] private bool _isNotLicensed = true;

    [ObservableProperty] private bool _canOpenSignupPage = true;

    /// <summary>
    /// Inputs for retrieving a key by email code. IsCodeSent turns true after a code request
    /// succeeds and false after the redeemed key activates.
    /// </summary>
    [ObservableProperty] private string _licenseEmailInput = string.Empty;
    [ObservableProperty] private string _otpCodeInput = string.Empty;
    [ObservableProperty] private bool _isCodeSent;
    /// <summary>
    /// One busy flag shared by RequestLicenseCodeAsync and RetrieveAndActivateAsync, so only one of
    /// them runs at a time.
    /// </summary>
    [ObservableProperty] private bool _isRetrieving;

    // ── 送信方式（SMTP / リレー利用） ──
    [ObservableProperty] private MailSendMode _mailSendMode = MailSendMode.Smtp;

    /// <summary>
    /// Filled by RefreshRelayStatusAsync; the text shows a checking message until that call
    /// finishes.
    /// </summary>
    [ObservableProperty] private bool _relayAvailable;
    [ObservableProperty] private string _relayStatusText = "確認中...";

    /// <summary>
    /// Every change is saved at once by OnDefaultPdfCardModeChanged.
    /// </summary>
    [ObservableProperty] private PdfCardImportMode _defaultPdfCardMode;

    [ObservableProperty] private bool _cloudSyncEnabled;

    /// <summary>
    /// Set together by RefreshLicenseStatus as exact inverses, from the licence's cloud-sync
    /// allowance.
    /// </summary>
    [ObservableProperty] private bool _allowsCloudSync;
    [ObservableProperty] private bool _cloudSyncLocked = true;
    /// <summary>
    /// Progress counters for SyncNowAsync, reset to zero when each run starts.
    /// </summary>
    [ObservableProperty] private bool _isCloudSyncing;
    [ObservableProperty] private int _cloudSyncProgress;
    [ObservableProperty] private int _cloudSyncTotal;
    /// <summary>
    /// Replaced as a whole by DetectFolders rather than edited in place.
    /// </summary>
    [ObservableProperty] private ObservableCollection<CloudFolderCandidate> _detectedCandidates = new();
    [ObservableProperty] private bool _hasDetectedCandidates;
    [ObservableProperty] private string _detectMessage = string.Empty;
    /// <summary>
    /// Written by UpdateHealth; all three are cleared when no vault path is set.
    /// </summary>
    [ObservableProperty] private string _healthIcon = string.Empty;
    [ObservableProperty] private string _healthMessages = string.Empty;
    [ObservableProperty] private bool _hasHealthResult;

    [ObservableProperty] private int _selectedSettingsTabIndex;
    public const int ScanSettingsTabIndex = 1;

    /// <summary>
    /// Saved and rechecked by OnMobileInboxPathChanged, but only after LoadSettings has finished.
    /// </summary>
    [ObservableProperty] private string _mobileInboxPath = string.Empty;
    [ObservableProperty] private string _mobileInboxStatusText = "まだ設定されていません。";

    /// <summary>
    /// Shows the checking text while a check runs, then either the time of the last check or a
    /// failure notice.
    /// </summary>
    [ObservableProperty] private string _mobileInboxCheckedAtText = string.Empty;

    /// <summary>
    /// Shortest time a user-started inbox check keeps its checking state visible. A very fast check
    /// still shows the busy text for this long.
    /// </summary>
    internal TimeSpan MobileInboxCheckMinimumVisibleDuration { get; set; } =
        TimeSpan.FromMilliseconds(800);

    /// <summary>
    /// Recomputed on each read; NotifyPropertyChangedFor on IsCheckingMobileInbox raises its change
    /// event.
    /// </summary>
    public string MobileInboxCheckButtonText =>
        IsCheckingMobileInbox ? MobileInboxCheckingText : "状態を確認";

    private const string MobileInboxCheckingText = "確認しています…";

    /// <summary>
    /// Also the re-entry guard for RefreshMobileInboxStatusAsync.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(MobileInboxCheckButtonText))]
    private bool _isCheckingMobileInbox;

    /// <summary>
    /// Rebuilt by RefreshIdleMobileDevicesAsync or ClearIdleMobileDevices. HasIdleMobileDevices
    /// follows its count.
    /// </summary>
    [ObservableProperty] private ObservableCollection<IdleMobileDeviceItem> _idleMobileDevices = new();
    [ObservableProperty] private bool _hasIdleMobileDevices;

    /// <summary>
    /// Read from settings in LoadSettings and passed to the Google service for authorisation and
    /// restore.
    /// </summary>
    [ObservableProperty] private string _googleClientId = string.Empty;
    [ObservableProperty] private string _googleClientSecret = string.Empty;
    [ObservableProperty] private string _googleAuthStatus = "未連携";
    [ObservableProperty] private bool _isGoogleAuthenticated;
    [ObservableProperty] private bool _isAuthorizing;

    /// <summary>
    /// Stored value and display label for each photo-sync mode. LoadSettings falls back to the
    /// "if_empty" entry when the stored value matches none.
    /// </summary>
    public IReadOnlyList<ContactPhotoSyncModeOption> ContactPhotoSyncModeOptions { get; } =
    [
        new("none", "設定しない"),
        new("if_empty", "スマホ側に写真がない場合のみ（推奨）"),
        new("always", "常に名刺画像で上書き"),
    ];

    [ObservableProperty]
    private ContactPhotoSyncModeOption? _selectedContactPhotoSyncMode;

    /// <summary>
    /// Both toggles default to on and are stored as "1" or "0"; any stored value other than "0"
    /// reads as on.
    /// </summary>
    [ObservableProperty] private bool _googleTagLabelSync = true;
    [ObservableProperty] private bool _appleTagGroupSync = true;

    /// <summary>
    /// State for GenerateKanaAsync: a running flag, done and total counts, and a status line.
    /// </summary>
    [ObservableProperty] private bool _isKanaBackfillRunning;
    [ObservableProperty] private int _kanaBackfillProgress;
    [ObservableProperty] private int _kanaBackfillTotal;
    [ObservableProperty] private string _kanaBackfillStatus = string.Empty;

    // ── iCloud 同期 ──
    [ObservableProperty] private string _appleId = string.Empty;
    /// <summary>
    /// Saved to settings only after AuthorizeAppleAsync succeeds.
    /// </summary>
    [ObservableProperty] private string _appleAppPassword = string.Empty;
    [ObservableProperty] private string _appleAuthStatus = "未連携";
    [ObservableProperty] private bool _isAppleAuthenticated;
    [ObservableProperty] private bool _isAppleAuthorizing;

    // ── SMTP ──
    [ObservableProperty] private string _smtpHost = string.Empty;
    /// <summary>
    /// The port stays text as typed; only SendTestEmailAsync parses it, and it uses 587 when
    /// parsing fails.
    /// </summary>
    [ObservableProperty] private string _smtpPort = "587";
    [ObservableProperty] private string _smtpUsername = string.Empty;
    [ObservableProperty] private string _smtpPassword = string.Empty;
    [ObservableProperty] private string _smtpFromEmail = string.Empty;
    [ObservableProperty] private string _smtpFromName = string.Empty;
    /// <summary>
    /// Stored exactly as typed, without checking that they are numbers.
    /// </summary>
    [ObservableProperty] private string _sendIntervalMs = "1000";
    [ObservableProperty] private string _maxSendPerDay = "500";
    [ObservableProperty] private string _listUnsubscribeUrl = string.Empty;
    [ObservableProperty] private string _senderName = string.Empty;
    [ObservableProperty] private string _senderCompany = string.Empty;
    [ObservableProperty] private string _mailSignature = string.Empty;
    [ObservableProperty] private bool _appendMailSignature = true;
    [ObservableProperty] private bool _appendOptOutNote = true;
    [ObservableProperty] private string _testEmailTo = string.Empty;
    [ObservableProperty] private bool _isSendingTest;

    /// <summary>
    /// Inputs for AutoConfigureSmtpAsync, prefilled by LoadSettings from the saved SMTP values.
    /// </summary>
    [ObservableProperty] private string _autoSetupEmail = string.Empty;
    [ObservableProperty] private string _autoSetupPassword = string.Empty;
    [ObservableProperty] private string _autoSetupUsername = string.Empty;
    [ObservableProperty] private string _autoSetupStatus = string.Empty;

    [ObservableProperty] private bool _isAutoConfiguring;

    /// <summary>
    /// Shared feedback line that most commands overwrite; the last command to write it wins.
    /// </summary>
    [ObservableProperty] private string _statusMessage = string.Empty;

    // ── セグメント管理 ──
    [ObservableProperty] private ObservableCollection<string> _segments = new();
    [ObservableProperty] private string _newSegment = string.Empty;
    /// <summary>
    /// False while LoadSettings assigns properties, so the ScansnapFolder and MobileInboxPath hooks
    /// neither save nor start checks during loading.
    /// </summary>
    private bool _settingsLoaded;

    // ── ランク管理 ──
    [ObservableProperty] private ObservableCollection<string> _ranks = new();
    [ObservableProperty] private string _newRank = string.Empty;

    // ── 一括セグメント変更 ──
    [ObservableProperty] private string _bulkSegmentTarget = string.Empty;

    /// <summary>
    /// Overwritten in the constructor from the current user.
    /// </summary>
    [ObservableProperty] private bool _isAdmin = true;

    /// <summary>
    /// A percentage: 100 means a scale of 1.0. Each user change is applied at once through
    /// OnUiScalePercentChanged.
    /// </summary>
    [ObservableProperty] private int _uiScalePercent = 100;

    /// <summary>
    /// Set by OnScansnapFolderChanged whenever a non-empty folder does not exist.
    /// </summary>
    [ObservableProperty] private string _scansnapFolderWarning = string.Empty;

    [ObservableProperty] private string _scansnapFolder = string.Empty;

    [ObservableProperty] private string _cloudVaultPath = string.Empty;

    [ObservableProperty] private string _cloudDeviceName = string.Empty;

    /// <summary>
    /// Kept as text; OnCloudLockTimeoutMinutesChanged stores each edit unvalidated.
    /// </summary>
    [ObservableProperty] private string _cloudLockTimeoutMinutes = "5";

    /// <summary>
    /// Multi-line summary rebuilt by RefreshCloudSyncStatus.
    /// </summary>
    [ObservableProperty] private string _cloudSyncStatusText = "同期は無効です。";

    /// <summary>
    /// Stores the services, starts the child loads, reads version and attribute text, then
    /// populates state. The populating calls run in a fixed order.
    /// </summary>
    public SettingsViewModel(
        ISecureSettingsService settings,
        IGoogleContactsService googleContactsService,
        IAppleContactsService appleContactsService,
        CustomerService customerService,
        CustomerListColumnSettings columnSettings,
        IUiScaleService uiScale,
        IUpdateService updateService,
        ILicenseService licenseService,
        IMachineIdentityService machineIdentity,
        ICloudSyncService cloudSync,
        ICloudFolderService cloudFolders,
        ISubscriptionPortalService portalService,
        ILicenseRetrievalService licenseRetrievalService,
        ICurrentUserService currentUser,
        IFeatureGate featureGate,
        TeamUsersViewModel teamUsersVm,
        AuditLogViewModel auditLogVm,
        TagManagementViewModel tagManagementVm,
        SnsOtherCleanupViewModel snsOtherCleanupVm,
        IMailRelayClient mailRelayClient,
        IKanaBackfillService kanaBackfillService,
        IScanFolderResolver scanFolderResolver,
        IDialogService dialogService,
        IFilePickerService filePicker,
        IAppLifetime appLifetime,
        Core.Interfaces.MobileInbox.IMobileInboxStatusDescriber mobileInboxStatus,
        Core.Interfaces.MobileInbox.IMobileInboxDeviceMaintenance mobileInboxMaintenance,
        ISmtpSetupService smtpSetup,
        TimeProvider? timeProvider = null)
    {
        // A missing TimeProvider falls back to the real system clock.
        _time = timeProvider ?? TimeProvider.System;

        _settings = settings;
        _googleContactsService = googleContactsService;
        _appleContactsService = appleContactsService;
        _customerService = customerService;
        _uiScale = uiScale;
        _updateService = updateService;
        _licenseService = licenseService;
        _portalService = portalService;
        _licenseRetrievalService = licenseRetrievalService;
        _cloudSync = cloudSync;
        _cloudFolders = cloudFolders;
        _currentUser = currentUser;
        _featureGate = featureGate;
        _mailRelayClient = mailRelayClient;
        _kanaBackfillService = kanaBackfillService;
        _scanFolderResolver = scanFolderResolver;
        _dialogService = dialogService;
        _filePicker = filePicker;
        _appLifetime = appLifetime;
        _mobileInboxStatus = mobileInboxStatus;
        _mobileInboxMaintenance = mobileInboxMaintenance;
        _smtpSetup = smtpSetup;

        TeamUsersVm = teamUsersVm;
        AuditLogVm = auditLogVm;
        TagManagementVm = tagManagementVm;
        SnsOtherCleanupVm = snsOtherCleanupVm;

        MachineId = machineIdentity.GetFingerprint();
        ColumnSettings = columnSettings;
        IsAdmin = _currentUser.IsAdmin;
        // IsAdmin must be set first, because this condition reads it.
        ShowTeamSettings = _featureGate.IsEnabled(FeatureKey.TeamUsers) && IsAdmin;
        if (ShowTeamSettings)
        {
            // Both loads start without being awaited, so the constructor returns before they
            // finish.
            TeamUsersVm.LoadAsync();
            AuditLogVm.LoadAsync();
        }

        // Starts the tag list load for every user, whatever the team setting; it is not awaited.
        TagManagementVm.LoadTagsCommand.ExecuteAsync(null);

        // Uses the entry assembly when there is one; otherwise, as in some test hosts, it uses
        // this assembly.
        var assembly = Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly();
        var version = assembly.GetName().Version;
        AppVersionDisplay = version is null ? "v1.0.0" : $"v{version.Major}.{version.Minor}.{version.Build}";
        DeveloperName = assembly.GetCustomAttribute<AssemblyCompanyAttribute>()?.Company ?? "合同会社シクミル";
        CopyrightText = assembly.GetCustomAttribute<AssemblyCopyrightAttribute>()?.Copyright ?? "© 2026 合同会社シクミル";

        // Settings load first so that later steps see the loaded values. RefreshCloudSyncStatus,
        // for example, reads CloudSyncEnabled for its fallback mode text.
        LoadSettings();
        RefreshLicenseStatus();
        RefreshCloudSyncStatus();
        DetectFolders();
        // Runs synchronously and returns an already completed task, so the master lists are filled
        // before the constructor ends.
        LoadMastersAsync();
    }

    private void LoadSettings()
    {
        // A missing or unrecognised value falls back to SMTP; SaveAll writes the same three
        // strings back.
        var sendModeValue = _settings.Get("mail_send_mode");
        MailSendMode = sendModeValue switch
        {
            "relay" => MailSendMode.Relay,
            "auto" => MailSendMode.Auto,
            _ => MailSendMode.Smtp
        };

        // Missing keys fall back to the same defaults the fields start with, such as port "587".
        SmtpHost = _settings.Get("smtp_host") ?? string.Empty;
        SmtpPort = _settings.Get("smtp_port") ?? "587";
        SmtpUsername = _settings.Get("smtp_username") ?? string.Empty;
        SmtpPassword = _settings.Get("smtp_password") ?? string.Empty;
        SmtpFromEmail = _settings.Get("smtp_from_email") ?? string.Empty;
        SmtpFromName = _settings.Get("smtp_from_name") ?? string.Empty;
        // The from-address comes first, so a login name is used as the setup email only when no
        // from-address was saved.
        AutoSetupEmail = string.IsNullOrWhiteSpace(SmtpFromEmail) ? SmtpUsername : SmtpFromEmail;
        AutoSetupPassword = SmtpPassword;
        // The username shows as a separate login ID only when it differs from the full email and
        // from its local part. A username equal to the text before "@" therefore leaves this
        // blank.
        AutoSetupUsername = IsSeparateLoginId(SmtpUsername, AutoSetupEmail) ? SmtpUsername : string.Empty;
        SendIntervalMs = _settings.Get("send_interval_ms") ?? "1000";
        MaxSendPerDay = _settings.Get("max_send_per_day") ?? "500";
        ListUnsubscribeUrl = _settings.Get("list_unsubscribe_url") ?? string.Empty;
        SenderName = _settings.Get("sender_name") ?? string.Empty;
        SenderCompany = _settings.Get("sender_company") ?? string.Empty;
        var footer = EmailFooterSettings.Load(_settings);
        MailSignature = footer.Signature;
        AppendMailSignature = footer.AppendSignature;
        AppendOptOutNote = footer.AppendOptOutNote;
        // Assigning here runs OnScansnapFolderChanged, which sets the warning; it does not save,
        // because _settingsLoaded is still false.
        ScansnapFolder = _settings.Get("scansnap_folder") ?? _scanFolderResolver.GetDefaultFolder();

        // A missing or unparsable value gives SingleDocument. A resulting value that differs from
        // the current one triggers the change hook, which writes its name back.
        DefaultPdfCardMode = Enum.TryParse<PdfCardImportMode>(
            _settings.Get("pdf_card_import_mode"),
            out var mode)
            ? mode
            : PdfCardImportMode.SingleDocument;

        // Google / iCloud 同期
        GoogleClientId = _settings.Get("google_client_id") ?? string.Empty;
        // All four credentials load before the restore calls below, which read them.
        GoogleClientSecret = _settings.Get("google_client_secret") ?? string.Empty;
        AppleId = _settings.Get("apple_id") ?? string.Empty;
        AppleAppPassword = _settings.Get("apple_app_password") ?? string.Empty;

        // Any unrecognised stored value resolves to "if_empty". The selection's change hook then
        // saves that resolved value.
        var photoMode = _settings.Get("contact_photo_sync_mode");
        SelectedContactPhotoSyncMode = ContactPhotoSyncModeOptions.FirstOrDefault(o => o.Value == photoMode)
            ?? ContactPhotoSyncModeOptions.First(o => o.Value == "if_empty");

        // Only an explicit "0" turns these off, so a missing key reads as on.
        GoogleTagLabelSync = _settings.Get("google_tag_label_sync") != "0";
        AppleTagGroupSync = _settings.Get("apple_tag_group_sync") != "0";

        // クラウド同期
        CloudSyncEnabled = string.Equals(_settings.Get("cloud_sync_enabled"), "true", StringComparison.OrdinalIgnoreCase);
        // A changed value runs OnCloudVaultPathChanged, which saves the path and runs UpdateHealth
        // during loading.
        CloudVaultPath = _settings.Get("cloud_vault_path") ?? string.Empty;
        var savedName = _settings.Get("cloud_device_name");
        // A blank or missing device name falls back to this computer's machine name.
        CloudDeviceName = string.IsNullOrWhiteSpace(savedName) ? Environment.MachineName : savedName;
        CloudLockTimeoutMinutes = _settings.Get("cloud_lock_timeout_minutes") ?? "5";
        // OnMobileInboxPathChanged returns early here because loading is not finished; the check
        // is started explicitly below instead.
        MobileInboxPath = _settings.Get("mobile_inbox_path") ?? string.Empty;

        // UI 表示倍率
        _suppressScaleApply = true;
        // Converts the service scale to a whole percent, for example 1.25 to 125. The flag around
        // this keeps the change hook from calling SetScale.
        UiScalePercent = (int)Math.Round(_uiScale.Scale * 100);
        _suppressScaleApply = false;

        // All three status calls start without being awaited and update their properties when they
        // complete.
        _ = TryRestoreGoogleAuthAsync();
        _ = TryRestoreAppleAuthAsync();

        _ = RefreshRelayStatusAsync();

        // From here on, edits to the folder and inbox path save at once.
        _settingsLoaded = true;

        // Started as a background check, not user-initiated, so no minimum visible duration
        // applies.
        _ = RefreshMobileInboxStatusAsync();
    }

    /// <summary>
    /// Any exception from the relay client marks the relay unavailable with a "could not check"
    /// message instead of propagating.
    /// </summary>
    private async Task RefreshRelayStatusAsync()
    {
        try
        {
            var status = await _mailRelayClient.GetStatusAsync();
            RelayAvailable = status.Configured;
            // Three outcomes: configured with a known sender address (which is shown), configured
            // without one, or not configured.
            RelayStatusText = status.Configured
                ? string.IsNullOrEmpty(status.FromAddress)
                    ? "✅ Amazon SESでの送信が利用できます。"
                    : $"✅ Amazon SESでの送信が利用できます。送信元: {status.FromAddress}（いつものメールアドレスとは異なる専用アドレスのため、返信が届かない場合があります）"
                : "⚠️ Amazon SESでの送信は現在利用できません。ご利用には運営側での設定が必要です。ご希望の場合は運営にお問い合わせください。";
        }
        catch
        {
            RelayAvailable = false;
            RelayStatusText = "⚠️ Amazon SESの利用状況を確認できませんでした。";
        }
    }

    /// <summary>
    /// Writes the mail, scan folder and cloud keys in one pass. Photo mode, tag sync, PDF mode and
    /// the Apple credentials are saved elsewhere, by their change hooks or on authorisation.
    /// </summary>
    [RelayCommand]
    private void SaveAll()
    {
        _settings.Set("mail_send_mode", MailSendMode switch
        {
            MailSendMode.Relay => "relay",
            MailSendMode.Auto => "auto",
            _ => "smtp"
        });
        _settings.Set("smtp_host", SmtpHost);
        _settings.Set("smtp_port", SmtpPort);
        _settings.Set("smtp_username", SmtpUsername);
        _settings.Set("smtp_password", SmtpPassword);
        _settings.Set("smtp_from_email", SmtpFromEmail);
        _settings.Set("smtp_from_name", SmtpFromName);

        _settings.Set("send_interval_ms", SendIntervalMs);
        _settings.Set("max_send_per_day", MaxSendPerDay);
        _settings.Set("list_unsubscribe_url", ListUnsubscribeUrl);

        _settings.Set("sender_name", SenderName);
        _settings.Set("sender_company", SenderCompany);

        _settings.Set("mail_signature", MailSignature);
        // The footer flags are stored as "1" or "0", while the cloud flag below uses "true" or
        // "false".
        _settings.Set("mail_signature_enabled", AppendMailSignature ? "1" : "0");
        _settings.Set("mail_optout_note_enabled", AppendOptOutNote ? "1" : "0");

        _settings.Set("scansnap_folder", ScansnapFolder);

        // クラウド同期
        _settings.Set("cloud_sync_enabled", CloudSyncEnabled ? "true" : "false");
        _settings.Set("cloud_vault_path", CloudVaultPath);
        _settings.Set("cloud_device_name", CloudDeviceName);
        _settings.Set("cloud_lock_timeout_minutes", CloudLockTimeoutMinutes);

        StatusMessage = "設定を保存しました";
    }

    /// <summary>
    /// A null result from the picker means it was cancelled, and the current folder stays.
    /// </summary>
    [RelayCommand]
    private async Task BrowseScansnapFolderAsync()
    {
        var path = await _filePicker.OpenFolderAsync(
            "名刺データ保存フォルダを選択してください",
            ScansnapFolder);
        if (path is not null) ScansnapFolder = path;
    }

    /// <summary>
    /// Both fields must be non-blank. IsAuthorizing stays true while the browser sign-in runs, and
    /// any failure message goes to StatusMessage.
    /// </summary>
    [RelayCommand]
    private async Task AuthorizeGoogleAsync()
    {
        if (string.IsNullOrWhiteSpace(GoogleClientId) || string.IsNullOrWhiteSpace(GoogleClientSecret))
        {
            StatusMessage = "Client ID と Client Secret を入力してください";
            return;
        }

        IsAuthorizing = true;
        StatusMessage = "ブラウザでGoogleアカウントにログインしてください...";
        try
        {
            await _googleContactsService.AuthorizeAsync(GoogleClientId, GoogleClientSecret);
            IsGoogleAuthenticated = true;
            GoogleAuthStatus = $"連携済み: {_googleContactsService.AuthenticatedEmail}";
            StatusMessage = "Google連携が完了しました";
        }
        catch (Exception ex)
        {
            StatusMessage = $"Google連携エラー: {ex.Message}";
        }
        finally
        {
            IsAuthorizing = false;
        }
    }

    /// <summary>
    /// Calls the service's revoke method and resets the local state to unlinked; the saved client
    /// ID and secret stay.
    /// </summary>
    [RelayCommand]
    private void RevokeGoogle()
    {
        _googleContactsService.Revoke();
        IsGoogleAuthenticated = false;
        GoogleAuthStatus = "未連携";
        StatusMessage = "Google連携を解除しました";
    }

    /// <summary>
    /// Clears both the last-sync time and the sync token, which the message says makes the next
    /// Google sync a full one.
    /// </summary>
    [RelayCommand]
    private void ResetGoogleSync()
    {
        _settings.Set("google_last_sync_at", string.Empty);
        _settings.Set("google_contacts_sync_token", string.Empty);
        StatusMessage = "同期履歴をリセットしました。次回「Googleに同期」で全件同期されます。";
    }

    /// <summary>
    /// Runs at load with the saved credentials. A false result leaves the status at its unlinked
    /// default and shows no message.
    /// </summary>
    private async Task TryRestoreGoogleAuthAsync()
    {
        var restored = await _googleContactsService.TryRestoreAuthAsync(GoogleClientId, GoogleClientSecret);
        if (restored)
        {
            IsGoogleAuthenticated = true;
            GoogleAuthStatus = $"連携済み: {_googleContactsService.AuthenticatedEmail}";
        }
    }

    /// <summary>
    /// The ID and app password are written to settings only after AuthorizeAsync returns without
    /// throwing.
    /// </summary>
    [RelayCommand]
    private async Task AuthorizeAppleAsync()
    {
        if (string.IsNullOrWhiteSpace(AppleId) || string.IsNullOrWhiteSpace(AppleAppPassword))
        {
            StatusMessage = "Apple ID と App用パスワードを入力してください";
            return;
        }

        IsAppleAuthorizing = true;
        StatusMessage = "iCloud に接続しています...";
        try
        {
            await _appleContactsService.AuthorizeAsync(AppleId, AppleAppPassword);
            _settings.Set("apple_id", AppleId);
            _settings.Set("apple_app_password", AppleAppPassword);

            IsAppleAuthenticated = true;
            AppleAuthStatus = $"連携済み: {_appleContactsService.AuthenticatedAppleId}";
            StatusMessage = "Apple 連携が完了しました";
        }
        catch (Exception ex)
        {
            StatusMessage = $"Apple 連携エラー: {ex.Message}";
        }
        finally
        {
            IsAppleAuthorizing = false;
        }
    }

    [RelayCommand]
    private void RevokeApple()
    {
        _appleContactsService.Revoke();
        IsAppleAuthenticated = false;
        AppleAuthStatus = "未連携";
        StatusMessage = "Apple 連携を解除しました";
    }

    /// <summary>
    /// Clears only the last-sync time; unlike the Google reset, there is no token to clear.
    /// </summary>
    [RelayCommand]
    private void ResetAppleSync()
    {
        _settings.Set("apple_last_sync_at", string.Empty);
        StatusMessage = "同期履歴をリセットしました。次回「iCloudに同期」で全件同期されます。";
    }

    /// <summary>
    /// Same pattern as the Google restore: it changes state only when the service reports success.
    /// </summary>
    private async Task TryRestoreAppleAuthAsync()
    {
        var restored = await _appleContactsService.TryRestoreAuthAsync(AppleId, AppleAppPassword);
        if (restored)
        {
            IsAppleAuthenticated = true;
            AppleAuthStatus = $"連携済み: {_appleContactsService.AuthenticatedAppleId}";
        }
    }

    /// <summary>
    /// 現在のクラウド同期状態をパネルへ。
    /// </summary>
    private void RefreshCloudSyncStatus()
    {
        // Builds one line for the mode, then optional lines for the lock holder, last sync time
        // and last error.
        var status = _cloudSync.Status;
        // Modes other than Editing, ReadOnly and Conflict read as enabled-but-not-checked-out or
        // as disabled, depending on CloudSyncEnabled.
        var modeText = status.Mode switch
        {
            CloudSyncMode.Normal => "編集中（この端末がロックを保持）",
            CloudSyncMode.ReadOnly => "読み取り専用（他端末が編集中）",
            CloudSyncMode.Blocked => "競合あり（要確認）",
            _ => CloudSyncEnabled ? "有効（未チェックアウト）" : "無効",
        };
        var lines = new System.Collections.Generic.List<string>
        {
            $"状態: {modeText}",
        };
        // Shows only the device name when the lock has no user name, and otherwise the user name
        // with the device in parentheses. The heartbeat time is converted to local time.
        if (status.LockInfo is { } lockInfo)
        {
            var holder = string.IsNullOrWhiteSpace(lockInfo.UserName)
                ? lockInfo.DeviceName
                : $"{lockInfo.UserName}さん（{lockInfo.DeviceName}）";
            lines.Add($"編集中: {holder}（更新: {lockInfo.HeartbeatAtUtc.ToLocalTime():yyyy/MM/dd HH:mm}）");
        }
        if (status.LastSyncedAtUtc is { } last)
        {
            lines.Add($"最終同期: {last.ToLocalTime():yyyy/MM/dd HH:mm:ss}");
        }
        if (!string.IsNullOrWhiteSpace(status.LastError))
        {
            lines.Add($"⚠ {status.LastError}");
        }
        CloudSyncStatusText = string.Join(Environment.NewLine, lines);
    }

    // ── iPhone / iPad（Enishi Mobile）──────────────────

    [RelayCommand]
    private async Task BrowseMobileInboxFolderAsync()
    {
        // A cancelled picker returns null and keeps the path. A new path runs
        // OnMobileInboxPathChanged, which saves it and rechecks.
        var path = await _filePicker.OpenFolderAsync(
            "スマホからの名刺を受け取るフォルダを選んでください（クラウド同期フォルダの中）",
            MobileInboxPath);
        if (path is not null) MobileInboxPath = path;
    }

    /// <summary>
    /// The user-started variant, so the minimum visible duration is enforced before the result
    /// appears.
    /// </summary>
    [RelayCommand]
    private Task RecheckMobileInboxAsync()
        => RefreshMobileInboxStatusAsync(userInitiated: true);

    /// <summary>
    /// Opens the mobile app's store page with the default shell handler.
    /// </summary>
    [RelayCommand]
    private void OpenMobileAppStore()
    {
        Process.Start(new ProcessStartInfo("https://play.google.com/store/apps/details?id=com.valvaren.enishi_mobile") { UseShellExecute = true });
    }

    /// <summary>
    /// Describes the inbox at MobileInboxPath and refreshes the idle-device list when configured.
    /// It always ends by stamping the check time and clearing the busy flag.
    /// </summary>
    private async Task RefreshMobileInboxStatusAsync(bool userInitiated = false)
    {
        // A call that arrives during a running check is dropped, not queued.
        if (IsCheckingMobileInbox)
        {
            return;
        }

        IsCheckingMobileInbox = true;
        MobileInboxCheckedAtText = MobileInboxCheckingText;
        var startedAt = _time.GetUtcNow();
        // Stays false if DescribeAsync throws. In that case finally still shows the failure time
        // and clears the flag, and the exception reaches the caller.
        var succeeded = false;

        try
        {
            var report = await _mobileInboxStatus.DescribeAsync(MobileInboxPath);
            MobileInboxStatusText = report.Text;
            succeeded = report.Succeeded;

            // A successful report with a configured inbox reloads the idle devices, and one
            // without a configured inbox empties the list. A failed report leaves the list as it
            // was.
            if (report.Succeeded)
            {
                if (report.IsConfigured)
                {
                    await RefreshIdleMobileDevicesAsync();
                }
                else
                {
                    ClearIdleMobileDevices();
                }
            }
        }
        finally
        {
            if (userInitiated)
            {
                // Example: a check that took 300 ms waits 500 more to reach 800, while one that
                // took 900 ms does not wait. Passing _time lets an injected clock drive the delay.
                var visibleFor = _time.GetUtcNow() - startedAt;
                var remaining = MobileInboxCheckMinimumVisibleDuration - visibleFor;
                if (remaining > TimeSpan.Zero)
                {
                    await Task.Delay(remaining, _time);
                }
            }

            // Local time is used for display, while startedAt uses UTC only for the elapsed-time
            // calculation.
            var checkedAt = _time.GetLocalNow();
            MobileInboxCheckedAtText = succeeded
                ? $"最終確認 {checkedAt:HH:mm:ss}"
                : $"{checkedAt:HH:mm:ss} に確認しましたが、うまくいきませんでした。";
            IsCheckingMobileInbox = false;
        }
    }

    /// <summary>
    /// IO and access errors from the scan clear the list instead of propagating; other exceptions
    /// propagate.
    /// </summary>
    private async Task RefreshIdleMobileDevicesAsync()
    {
        try
        {
            var idle = await _mobileInboxMaintenance.FindIdleDevicesAsync();
            // Wraps each found device in IdleMobileDeviceItem and replaces the collection.
            IdleMobileDevices = new ObservableCollection<IdleMobileDeviceItem>(idle.Select(d => new IdleMobileDeviceItem(d)));
            HasIdleMobileDevices = IdleMobileDevices.Count > 0;
        }
        catch (IOException)
        {
            ClearIdleMobileDevices();
        }
        catch (UnauthorizedAccessException)
        {
            ClearIdleMobileDevices();
        }
    }

    private void ClearIdleMobileDevices()
    {
        IdleMobileDevices = new ObservableCollection<IdleMobileDeviceItem>();
        HasIdleMobileDevices = false;
    }

    /// <summary>
    /// Asks for confirmation before removal. A false result from RemoveAsync shows an explanation,
    /// and the list is refreshed whatever the outcome.
    /// </summary>
    [RelayCommand]
    private async Task RemoveIdleMobileDeviceAsync(IdleMobileDeviceItem item)
    {
        if (item == null)
        {
            return;
        }

        if (!await _dialogService.ConfirmAsync(
            $"「{item.DisplayName}」から受け取ったデータの置き場所を、このパソコンから片づけます。{Environment.NewLine}{Environment.NewLine}" +
            "・受け取った名刺は、えにしの顧客一覧にそのまま残ります" + Environment.NewLine +
            "・まだ受け取っていない名刺はありません" + Environment.NewLine +
            "・このスマホを今もお使いの場合は、次に名刺を送ったときに自動でつなぎ直されます" + Environment.NewLine + Environment.NewLine +
            "片づけてよろしいですか？",
            "しばらく使われていないスマホ",
            DialogIcon.Question))
        {
            return;
        }

        // RemoveAsync reports failure with false instead of throwing, and the dialog explains the
        // likely reasons.
        if (!await _mobileInboxMaintenance.RemoveAsync(item.Source))
        {
            await _dialogService.InfoAsync("いまは片づけられませんでした。新しい名刺が届いていたか、クラウドの同期が終わっていない可能性があります。しばらくしてからお試しください。", "しばらく使われていないスマホ");
        }

        await RefreshIdleMobileDevicesAsync();
    }

    /// <summary>
    /// Assigning a new path saves it and reruns the health check through OnCloudVaultPathChanged.
    /// </summary>
    [RelayCommand]
    private async Task BrowseVaultFolderAsync()
    {
        var path = await _filePicker.OpenFolderAsync("クラウド保管庫フォルダ（共有/同期フォルダ）を選択してください", CloudVaultPath);
        if (path is not null) CloudVaultPath = path;
    }

    /// <summary>
    /// Runs once in the constructor and again on demand. The message says whether any candidate was
    /// found.
    /// </summary>
    [RelayCommand]
    private void DetectFolders()
    {
        DetectedCandidates = new ObservableCollection<CloudFolderCandidate>(_cloudFolders.DetectCandidates());
        HasDetectedCandidates = DetectedCandidates.Count > 0;
        DetectMessage = HasDetectedCandidates
            ? "見つかったクラウドフォルダから選ぶだけで準備できます。2台目のPCでも同じ OneDrive のフォルダを選んでください。"
            : "クラウドフォルダが見つかりませんでした。OneDrive などにサインインするか、下の「詳細設定」から手動でフォルダを選んでください。";
    }

    /// <summary>
    /// Picks an existing vault or a new recommended path under the chosen cloud root, makes sure
    /// the folder exists, then assigns CloudVaultPath. That assignment saves it and runs the health
    /// check.
    /// </summary>
    [RelayCommand]
    private async Task UseCandidateAsync(CloudFolderCandidate candidate)
    {
        if (candidate is null)
        {
            return;
        }

        var existing = _cloudFolders.FindExistingVault(candidate.RootPath);
        string chosenPath;
        if (!string.IsNullOrWhiteSpace(existing))
        {
            // Three-way choice: yes reuses the found vault, no uses the recommended new path, and
            // cancel (null) stops with nothing changed.
            var reuse = await _dialogService.ConfirmOrCancelAsync(
                $"{candidate.DisplayName} の中に、これまでのデータが見つかりました。\n\n" +
                $"{existing}\n\n" +
                "「はい」: このデータをそのまま引き継いで使います（2台目以降のPCはこちら）。\n" +
                "「いいえ」: 新しく空の保管庫を作ります。",
                "これまでのデータが見つかりました");
            if (reuse is null)
            {
                return;
            }

            chosenPath = reuse == true ? existing : candidate.RecommendedVaultPath;
        }
        else
        {
            chosenPath = candidate.RecommendedVaultPath;
        }

        try
        {
            // Creates the folder only when it is missing. A blank path skips creation and is still
            // assigned.
            if (!string.IsNullOrWhiteSpace(chosenPath) && !Directory.Exists(chosenPath))
            {
                Directory.CreateDirectory(chosenPath);
            }
        }
        catch (IOException ex)
        {
            StatusMessage = $"フォルダの作成に失敗しました: {ex.Message}";
            return;
        }
        catch (UnauthorizedAccessException ex)
        {
            StatusMessage = $"フォルダの作成に失敗しました: {ex.Message}";
            return;
        }

        CloudVaultPath = chosenPath;
        StatusMessage = $"{candidate.DisplayName} のフォルダを保管庫に設定しました。";
    }

    [RelayCommand]
    private void RecheckHealth()
    {
        UpdateHealth();
    }

    /// <summary>
    /// An empty vault path hides the result area. Otherwise the service's level and messages are
    /// mapped to an icon and text.
    /// </summary>
    private void UpdateHealth()
    {
        if (string.IsNullOrWhiteSpace(CloudVaultPath))
        {
            HasHealthResult = false;
            HealthIcon = string.Empty;
            HealthMessages = string.Empty;
            return;
        }

        var health = _cloudFolders.CheckHealth(CloudVaultPath);
        // Any level other than Ok or Warning shows the stop icon.
        HealthIcon = health.Level switch
        {
            HealthLevel.Ok => "✅",
            HealthLevel.Warning => "⚠️",
            _ => "⛔"
        };
        // The service's own messages win; only when there are none is a fixed text chosen from the
        // level.
        HealthMessages = health.Messages.Count > 0
            ? string.Join(Environment.NewLine, health.Messages)
            : (health.Level == HealthLevel.Ok
                ? "問題は見つかりませんでした。このフォルダを保管庫として使えます。"
                : "このフォルダはそのままでは使えません。別のフォルダを選んでください。");
        HasHealthResult = true;
    }

    /// <summary>
    /// Runs a checkpoint to the vault only when this device holds the editing lock. Otherwise it
    /// offers a restart, which the dialog says is needed to pull in the vault and start syncing.
    /// </summary>
    [RelayCommand]
    private async Task SyncNowAsync()
    {
        if (IsCloudSyncing)
        {
            return;
        }

        // Both the enabled switch and a vault path are required before any sync or restart prompt.
        if (!CloudSyncEnabled || string.IsNullOrWhiteSpace(CloudVaultPath))
        {
            StatusMessage = "クラウド同期を有効化し、保管庫フォルダを指定してください";
            return;
        }

        if (_cloudSync.Status.Mode != CloudSyncMode.Normal)
        {
            if (await _dialogService.ConfirmAsync(
                "クラウド同期を開始するには、アプリの再起動が必要です。\n" +
                "再起動すると、保管庫の最新データを取り込み、この端末で編集・同期できるようになります。\n" +
                "\n" +
                "今すぐ再起動しますか？", "再起動して同期を開始", DialogIcon.Info))
            {
                RestartApplication();
            }
            else
            {
                StatusMessage = "アプリを再起動すると、保管庫のデータを取り込んで同期が始まります。";
            }

            return;
        }

        IsCloudSyncing = true;
        CloudSyncProgress = 0;
        CloudSyncTotal = 0;
        StatusMessage = "クラウドへ同期中...";
        try
        {
            // Progress<T> raises its callback on the synchronization context captured here, so the
            // counters update on the thread that started the command.
            var progress = new Progress<(int done, int total)>(p =>
            {
                CloudSyncProgress = p.done;
                CloudSyncTotal = p.total;
                StatusMessage = $"クラウドへ同期中 {p.done} / {p.total} ...";
            });
            await _cloudSync.CheckpointAsync(progress);
            StatusMessage = "クラウドへ保存しました（このまま編集を続けられます）";
        }
        catch (Exception ex)
        {
            StatusMessage = $"クラウド同期に失敗しました: {ex.Message}";
        }
        finally
        {
            // The status panel is rebuilt after success or failure alike.
            IsCloudSyncing = false;
            RefreshCloudSyncStatus();
        }
    }

    /// <summary>
    /// このアプリを起動し直して終了する。
    /// </summary>
    private void RestartApplication()
    {
        try
        {
            // When no executable path can be found, no relaunch starts, but the app still shuts
            // down below.
            var current = Process.GetCurrentProcess().MainModule?.FileName;
            if (!string.IsNullOrEmpty(current))
            {
                if (OperatingSystem.IsWindows())
                {
                    // Windows: a hidden shell waits about two seconds before starting the
                    // executable again, so this process can exit first.
                    Process.Start(new System.Diagnostics.ProcessStartInfo
                    {
                        FileName = "cmd.exe",
                        Arguments = $"/c timeout /t 2 /nobreak >nul & start \"\" \"{current}\"",
                        CreateNoWindow = true,
                        UseShellExecute = false,
                    });
                }
                else
                {
                    // On macOS, an executable inside an app bundle is reopened as the bundle. For
                    // a path ending ".app/Contents/MacOS/name", the cut at the index plus 4 keeps
                    // everything through ".app".
                    var appIndex = OperatingSystem.IsMacOS() ? current.IndexOf(".app/Contents/MacOS/", StringComparison.Ordinal) : -1;
                    var reopen = appIndex >= 0
                        ? "open -n \"$1\""
                        : "\"$1\" &";
                    var target = appIndex >= 0 ? current.Substring(0, appIndex + 4) : current;
                    Process.Start(new System.Diagnostics.ProcessStartInfo
                    {
                        FileName = "/bin/sh",
                        UseShellExecute = false,
                        ArgumentList = { "-c", $"sleep 2; {reopen}", "sh", target },
                    });
                }
            }
        }
        catch (System.ComponentModel.Win32Exception) { }
        catch (InvalidOperationException) { }
        // Shutdown runs even when starting the new process failed, because those exceptions are
        // swallowed above.
        _appLifetime.Shutdown();
    }

    /// <summary>
    /// Unlocks only after a warning confirmation. The status panel is refreshed whether the unlock
    /// succeeded or failed.
    /// </summary>
    [RelayCommand]
    private async Task ForceUnlockAsync()
    {
        if (!await _dialogService.ConfirmAsync(
            "他端末が保持している可能性のあるロックを強制的に解除します。\n他端末が編集中の場合、変更が失われる恐れがあります。実行しますか？",
            "ロックの強制解除", DialogIcon.Warning))
        {
            return;
        }

        try
        {
            await _cloudSync.ForceUnlockAsync();
            StatusMessage = "ロックを強制解除しました";
        }
        catch (Exception ex)
        {
            StatusMessage = $"ロックの強制解除に失敗しました: {ex.Message}";
        }
        finally
        {
            RefreshCloudSyncStatus();
        }
    }

    /// <summary>
    /// Copies the database file to the Documents folder under a name stamped to the second.
    /// </summary>
    [RelayCommand]
    private void BackupDatabase()
    {
        var src = Path.Combine(AppDataPath.GetDir(), "aicrm.db");
        if (!File.Exists(src))
        {
            StatusMessage = "DBファイルが見つかりません";
            return;
        }
        var backupPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments, Environment.SpecialFolderOption.Create),
            $"aicrm_backup_{DateTime.Now:yyyyMMdd_HHmmss}.db");
        try
        {
            File.Copy(src, backupPath);
        }
        catch (IOException ex)
        {
            StatusMessage = $"バックアップに失敗しました: {ex.Message}";
            return;
        }
        catch (UnauthorizedAccessException ex)
        {
            StatusMessage = $"バックアップに失敗しました: {ex.Message}";
            return;
        }
        StatusMessage = $"バックアップ完了: {backupPath}";
    }

    /// <summary>
    /// Validates the chosen file, confirms, and copies the current database to Documents as a
    /// safety copy. It then stages the backup as pending_restore.db in the data folder and
    /// relaunches; the live database file is not replaced here.
    /// </summary>
    [RelayCommand]
    private async Task RestoreDatabaseAsync()
    {
        var selectedPath = await _filePicker.OpenFileAsync(
            "復元するバックアップファイルを選択",
            [new FileFilter("AI-CRM バックアップ (*.db)", new[] { "db" })],
            Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments));
        if (selectedPath is null)
        {
            return;
        }

        // Header check runs before the confirmation, so an invalid file is rejected without asking
        // anything.
        if (!IsSqliteFile(selectedPath))
        {
            await _dialogService.ErrorAsync("選択したファイルは有効なデータベースのバックアップではありません。", "復元できません");
            StatusMessage = "復元中止: 無効なファイル";
            return;
        }

        if (!await _dialogService.ConfirmAsync(
            "現在のデータは選択したバックアップで置き換えられます。\n" +
            "この操作は元に戻せません（念のため復元前のデータは自動退避します）。\n" +
            "実行するとアプリが再起動します。よろしいですか？",
            "バックアップから復元", DialogIcon.Warning))
        {
            return;
        }

        try
        {
            var dataDir = AppDataPath.GetDir();
            var dbPath = Path.Combine(dataDir, "aicrm.db");
            // A safety copy is made only when a current database exists, overwriting any copy with
            // the same timestamp.
            if (File.Exists(dbPath))
            {
                var safetyPath = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments, Environment.SpecialFolderOption.Create),
                    $"aicrm_before_restore_{DateTime.Now:yyyyMMdd_HHmmss}.db");
                File.Copy(dbPath, safetyPath, true);
            }
            // Makes sure the data folder exists before staging into it, in case no database was
            // ever created.
            Directory.CreateDirectory(dataDir);
            var pendingPath = Path.Combine(dataDir, "pending_restore.db");
            File.Copy(selectedPath, pendingPath, true);
        }
        catch (IOException ex)
        {
            await _dialogService.ErrorAsync($"復元の準備に失敗しました: {ex.Message}", "復元できません");
            StatusMessage = "復元に失敗しました";
            return;
        }
        catch (UnauthorizedAccessException ex)
        {
            await _dialogService.ErrorAsync($"復元の準備に失敗しました: {ex.Message}", "復元できません");
            StatusMessage = "復元に失敗しました";
            return;
        }

        await _dialogService.InfoAsync("復元の準備ができました。アプリを再起動します。", "バックアップから復元");
        // Starts a new instance from the current process path when it is known, then always shuts
        // this one down.
        var exePath = Environment.ProcessPath;
        if (!string.IsNullOrEmpty(exePath))
        {
            Process.Start(new System.Diagnostics.ProcessStartInfo(exePath) { UseShellExecute = true });
        }
        _appLifetime.Shutdown();
    }

    /// <summary>
    /// True only when the file's first 16 bytes equal the standard SQLite header, "SQLite format 3"
    /// followed by a NUL byte. Shorter files and IO errors give false.
    /// </summary>
    private static bool IsSqliteFile(string path)
    {
        try
        {
            using var stream = File.OpenRead(path);
            Span<byte> header = stackalloc byte[16];
            if (stream.Read(header) < 16)
            {
                return false;
            }
            return header.SequenceEqual("SQLite format 3\0"u8);
        }
        catch (IOException)
        {
            return false;
        }
        catch (UnauthorizedAccessException)
        {
            return false;
        }
    }

    /// <summary>
    /// Compares the running version with the latest release and sets one of three messages: check
    /// failed, update available, or up to date.
    /// </summary>
    [RelayCommand]
    private async Task CheckForUpdateAsync()
    {
        if (IsCheckingUpdate)
        {
            return;
        }

        IsCheckingUpdate = true;
        HasUpdate = false;
        UpdateStatus = "更新を確認しています...";

        try
        {
            // An assembly without a version is compared as 0.0.0.
            var current = (Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly()).GetName().Version
                ?? new Version(0, 0, 0);

            var result = await _updateService.CheckForUpdatesAsync(current);
            if (result.CheckFailed)
            {
                UpdateStatus = $"確認に失敗しました: {result.ErrorMessage}";
            }
            else if (result.IsUpdateAvailable)
            {
                // Keeps the direct download URL, or the releases page when there is none, for
                // OpenDownloadPage.
                _downloadUrl = result.DownloadUrl ?? result.ReleasesPageUrl;
                HasUpdate = true;
                UpdateStatus = $"新しいバージョン v{result.LatestVersion} が利用可能です（現在 v{result.CurrentVersion}）";
            }
            else
            {
                UpdateStatus = "お使いのバージョンは最新です";
            }
        }
        finally
        {
            IsCheckingUpdate = false;
        }
    }

    /// <summary>
    /// Opens the stored URL. Before any update is found, it falls back to the service's releases
    /// page; if both are blank, nothing opens.
    /// </summary>
    [RelayCommand]
    private void OpenDownloadPage()
    {
        var url = string.IsNullOrWhiteSpace(_downloadUrl) ? _updateService.ReleasesPageUrl : _downloadUrl;
        if (string.IsNullOrWhiteSpace(url))
        {
            return;
        }
        Process.Start(new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true });
    }

    /// <summary>
    /// Maps the service's current licence status onto paired properties. Each pair, such as
    /// licensed and not licensed, holds opposite values so the view can bind to either.
    /// </summary>
    private void RefreshLicenseStatus()
    {
        var status = _licenseService.GetStatus();
        IsLicensed = status.State == LicenseState.Active;
        IsNotLicensed = !IsLicensed;
        CanManageSubscription = IsLicensed;
        CanOpenSignupPage = !IsLicensed;
        AllowsCloudSync = status.AllowsCloudSync;
        CloudSyncLocked = !status.AllowsCloudSync;

        // Active shows the licensee with the message; the other states show the service message,
        // or a fixed text when it is null.
        LicenseStatusText = status.State switch
        {
            LicenseState.Active => $"認証済み（{status.LicenseeName}） / {status.Message}",
            LicenseState.Trial => $"{status.Message ?? "試用期間中"}",
            LicenseState.TrialExpired => $"{status.Message ?? "試用期間が終了しました"}",
            _ => $"{status.Message ?? "未認証"}"
        };
    }

    /// <summary>
    /// The key input is cleared only on success, so a mistyped key stays editable. The status is
    /// refreshed either way.
    /// </summary>
    [RelayCommand]
    private void ActivateLicense()
    {
        var result = _licenseService.Activate(LicenseKeyInput);
        if (result.State == LicenseState.Active)
        {
            LicenseKeyInput = string.Empty;
            StatusMessage = "ライセンスを認証しました";
        }
        else
        {
            StatusMessage = $"認証に失敗しました: {result.Message}";
        }
        RefreshLicenseStatus();
    }

    /// <summary>
    /// The blank-email check comes before the busy check, so an empty email always shows its
    /// message. The email is trimmed before sending.
    /// </summary>
    [RelayCommand]
    private async Task RequestLicenseCodeAsync()
    {
        if (string.IsNullOrWhiteSpace(LicenseEmailInput))
        {
            StatusMessage = "メールアドレスを入力してください";
            return;
        }
        if (IsRetrieving)
        {
            return;
        }

        IsRetrieving = true;
        StatusMessage = "確認コードを送信中...";
        try
        {
            var result = await _licenseRetrievalService.RequestCodeAsync(LicenseEmailInput.Trim());
            if (result.Success)
            {
                IsCodeSent = true;
                StatusMessage = "確認コードをメールに送信しました（10分間有効）";
            }
            else
            {
                StatusMessage = result.Message ?? "確認コードの送信に失敗しました";
            }
        }
        catch (HttpRequestException ex)
        {
            StatusMessage = $"確認コードの送信に失敗しました: {ex.Message}";
        }
        catch (TaskCanceledException)
        {
            StatusMessage = "確認コードの送信がタイムアウトしました。通信環境をご確認ください";
        }
        finally
        {
            IsRetrieving = false;
        }
    }

    /// <summary>
    /// Redeems the emailed code for a product key, then activates it locally. A failed or empty
    /// redemption returns early, and finally still clears IsRetrieving.
    /// </summary>
    [RelayCommand]
    private async Task RetrieveAndActivateAsync()
    {
        if (string.IsNullOrWhiteSpace(LicenseEmailInput))
        {
            StatusMessage = "メールアドレスを入力してください";
            return;
        }
        if (string.IsNullOrWhiteSpace(OtpCodeInput))
        {
            StatusMessage = "確認コードを入力してください";
            return;
        }
        if (IsRetrieving)
        {
            return;
        }

        IsRetrieving = true;
        StatusMessage = "キーを取得中...";
        try
        {
            var result = await _licenseRetrievalService.RedeemCodeAsync(LicenseEmailInput.Trim(), OtpCodeInput.Trim());
            if (!result.Success || string.IsNullOrWhiteSpace(result.ProductKey))
            {
                StatusMessage = result.Message ?? "キーの取得に失敗しました";
                return;
            }

            // Uses the same activation path as a typed key, so the result is judged by the same
            // Active state.
            var status = _licenseService.Activate(result.ProductKey);
            if (status.State == LicenseState.Active)
            {
                OtpCodeInput = string.Empty;
                IsCodeSent = false;
                StatusMessage = "キーを取得して認証しました";
            }
            else
            {
                StatusMessage = $"認証に失敗しました: {status.Message}";
            }
            RefreshLicenseStatus();
        }
        catch (HttpRequestException ex)
        {
            StatusMessage = $"キーの取得に失敗しました: {ex.Message}";
        }
        catch (TaskCanceledException)
        {
            StatusMessage = "キーの取得がタイムアウトしました。通信環境をご確認ください";
        }
        finally
        {
            IsRetrieving = false;
        }
    }

    /// <summary>
    /// Unlicensed users are sent to the signup page instead of the portal.
    /// </summary>
    [RelayCommand]
    private async Task OpenSubscriptionPortalAsync()
    {
        if (_licenseService.GetStatus().State != LicenseState.Active)
        {
            OpenSignupPage();
            return;
        }

        StatusMessage = "サブスクリプション管理ページを準備しています...";
        // Opens the portal URL only when the service reports success and returns a non-empty URL.
        var result = await _portalService.GetPortalUrlAsync();
        if (result.Success && !string.IsNullOrEmpty(result.Url))
        {
            Process.Start(new System.Diagnostics.ProcessStartInfo(result.Url) { UseShellExecute = true });
            StatusMessage = "ブラウザでサブスクリプション管理ページを開きました";
        }
        else
        {
            StatusMessage = result.Message ?? "サブスクリプション管理ページを開けませんでした";
        }
    }

    [RelayCommand]
    private void OpenSignupPage()
    {
        Process.Start(new System.Diagnostics.ProcessStartInfo(BuildSignupUrl()) { UseShellExecute = true });
        StatusMessage = "ブラウザで申込ページを開きました";
    }

    /// <summary>
    /// The trimmed configured value wins when non-blank; a missing, empty or whitespace value gives
    /// DefaultSignupUrl.
    /// </summary>
    internal string BuildSignupUrl()
    {
        var configured = _settings.Get(SignupUrlSetting);
        if (!string.IsNullOrWhiteSpace(configured))
        {
            return configured.Trim();
        }

        return DefaultSignupUrl;
    }

    /// <summary>
    /// Trims the target and ignores blanks; the status reports how many customers the service
    /// changed.
    /// </summary>
    [RelayCommand]
    private async Task BulkSetSegmentAsync(string segment)
    {
        var value = segment?.Trim() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(value)) return;
        StatusMessage = "更新中...";
        try
        {
            var count = await _customerService.BulkUpdateSegmentAsync(value);
            StatusMessage = $"{count}件の分類を「{value}」に更新しました";
        }
        catch (Exception ex)
        {
            StatusMessage = $"エラー: {ex.Message}";
        }
    }

    /// <summary>
    /// Lets the service detect the mail provider and server. It copies back any settings it
    /// returns, even on failure, and persists them only on success.
    /// </summary>
    [RelayCommand]
    private async Task AutoConfigureSmtpAsync()
    {
        if (IsAutoConfiguring)
        {
            return;
        }

        IsAutoConfiguring = true;

        AutoSetupStatus = "メールの提供会社を調べています…";
        try
        {
            // Each progress message from the service replaces the status text, on the thread that
            // created this Progress.
            var progress = new Progress<string>(m => AutoSetupStatus = m);
            var result = await _smtpSetup.AutoConfigureAsync(
                AutoSetupEmail,
                AutoSetupPassword,
                AutoSetupUsername,
                progress);

            var settings = result.Settings;
            // Copied whenever present, so a partly successful detection still fills the fields for
            // manual correction.
            if (settings is not null)
            {
                SmtpHost = settings.Host;
                SmtpPort = settings.Port.ToString(System.Globalization.CultureInfo.InvariantCulture);
                SmtpUsername = settings.Username;
                SmtpPassword = settings.Password;
            }

            if (result.Success)
            {
                // On success, blank from-address and test-recipient fields take the setup email;
                // filled fields are kept.
                var email = AutoSetupEmail.Trim();
                if (string.IsNullOrWhiteSpace(SmtpFromEmail))
                {
                    SmtpFromEmail = email;
                }
                if (string.IsNullOrWhiteSpace(TestEmailTo))
                {
                    TestEmailTo = email;
                }

                // These five keys are written at once, without SaveAll; the other mail settings
                // are not touched.
                _settings.Set("smtp_host", SmtpHost);
                _settings.Set("smtp_port", SmtpPort);
                _settings.Set("smtp_username", SmtpUsername);
                _settings.Set("smtp_password", SmtpPassword);
                _settings.Set("smtp_from_email", SmtpFromEmail);
            }

            // Failure messages get a cross prefix; success messages are shown as the service
            // returned them.
            AutoSetupStatus = result.Success ? result.Message : $"✗ {result.Message}";
        }
        finally
        {
            IsAutoConfiguring = false;
        }
    }

    /// <summary>
    /// True when the username is non-blank and equals neither the whole email nor the part before
    /// "@", ignoring case. A username matching either one counts as the usual login, not a separate
    /// ID.
    /// </summary>
    internal static bool IsSeparateLoginId(string username, string email)
    {
        if (string.IsNullOrWhiteSpace(username))
        {
            return false;
        }

        // An email without "@" yields the whole string here, so it is compared twice against the
        // same text.
        var local = email.Split('@')[0];
        return !username.Equals(email, StringComparison.OrdinalIgnoreCase)
            && !username.Equals(local, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Sends a test message using the fields as currently shown, saved or not, after checking that
    /// a recipient and the host, user and password are present.
    /// </summary>
    [RelayCommand]
    private async Task SendTestEmailAsync()
    {
        if (string.IsNullOrWhiteSpace(TestEmailTo))
        {
            StatusMessage = "送信先メールアドレスを入力してください";
            return;
        }
        if (string.IsNullOrWhiteSpace(SmtpHost) || string.IsNullOrWhiteSpace(SmtpUsername) || string.IsNullOrWhiteSpace(SmtpPassword))
        {
            StatusMessage = "先に送信サーバーを設定してください（上の「自動で設定する」が簡単です）";
            return;
        }

        IsSendingTest = true;
        StatusMessage = "送信中...";
        try
        {
            // A port that is not a number falls back to 587 for this send only; the field keeps
            // its text.
            if (!int.TryParse(SmtpPort, out var port))
            {
                port = 587;
            }
            var checkResult = await _smtpSetup.SendTestAsync(
                new SmtpServerSettings(SmtpHost, port, SmtpUsername, SmtpPassword),
                SmtpFromName,
                SmtpFromEmail,
                TestEmailTo,
                new EmailFooterSettings(
                    AppendMailSignature,
                    PlaceholderResolverService.ResolveSender(MailSignature, SenderName, SenderCompany),
                    AppendOptOutNote));
            StatusMessage = checkResult.Message;
        }
        finally
        {
            IsSendingTest = false;
        }
    }

    [RelayCommand]
    private void AddSegment()
    {
        // Trims and skips blanks and exact duplicates; the input box is cleared even when the
        // entry already existed.
        var s = NewSegment?.Trim() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(s)) return;
        if (!Segments.Contains(s)) Segments.Add(s);
        NewSegment = string.Empty;
    }

    /// <summary>
    /// Removes the matching entry; the list is saved only by SaveSegments.
    /// </summary>
    [RelayCommand]
    private void RemoveSegment(string segment)
    {
        if (segment is null) return;
        Segments.Remove(segment);
    }

    [RelayCommand]
    private void SaveSegments()
    {
        // Stored as a JSON array of strings that LoadMastersAsync reads back.
        _settings.Set("segment_list", JsonSerializer.Serialize(Segments.ToList()));
        StatusMessage = "分類の設定を保存しました";
    }

    // === ランク管理 ===
    [RelayCommand]
    private void AddRank()
    {
        // Skips blank input and exact duplicates; like segments, ranks persist only through
        // SaveRanks.
        if (string.IsNullOrWhiteSpace(NewRank)) return;
        if (!Ranks.Contains(NewRank)) Ranks.Add(NewRank);
        NewRank = string.Empty;
    }

    [RelayCommand]
    private void RemoveRank(string rank)
    {
        if (rank is null) return;
        Ranks.Remove(rank);
    }

    [RelayCommand]
    private void SaveRanks()
    {
        // Same JSON array format as the segment list, under its own key.
        _settings.Set("rank_list", JsonSerializer.Serialize(Ranks.ToList()));
        StatusMessage = "重要度の設定を保存しました";
    }

    /// <summary>
    /// Replaces both lists from settings. A missing key gives an empty segment list but the four
    /// default ranks. Malformed JSON makes the deserializer throw.
    /// </summary>
    public Task LoadMastersAsync()
    {
        // セグメント管理
        var segJson = _settings.Get("segment_list");
        Segments = !string.IsNullOrEmpty(segJson)
            ? new ObservableCollection<string>(JsonSerializer.Deserialize<List<string>>(segJson) ?? new List<string>())
            : new ObservableCollection<string>();

        // ランク管理
        var rankJson = _settings.Get("rank_list");
        Ranks = !string.IsNullOrEmpty(rankJson)
            ? new ObservableCollection<string>(JsonSerializer.Deserialize<List<string>>(rankJson) ?? new List<string>())
            : new ObservableCollection<string> { "A", "B", "C", "D" };

        return Task.CompletedTask;
    }

    /// <summary>
    /// Applies each user change at once, for example 150 as scale 1.5; the loading pass is skipped
    /// through _suppressScaleApply.
    /// </summary>
    partial void OnUiScalePercentChanged(int value)
    {
        if (_suppressScaleApply)
        {
            return;
        }

        _uiScale.SetScale(value / 100.0);
    }

    partial void OnScansnapFolderChanged(string value)
    {
        // Removes surrounding spaces and quotes, as left by a pasted path, before the existence
        // check and before saving.
        var trimmed = value.Trim().Trim('"');
        ScansnapFolderWarning = string.IsNullOrEmpty(trimmed) || Directory.Exists(trimmed)
            ? string.Empty
            : "⚠️ このフォルダはパソコン上に見つかりません。このままだと名刺取り込み時に標準のフォルダが開きます。「参照...」ボタンから実際のフォルダを選び直してください。";
        // Saves only after loading has finished, so the initial assignment does not write a
        // default folder back.
        if (_settingsLoaded)
        {
            _settings.Set("scansnap_folder", trimmed);
        }
    }

    partial void OnDefaultPdfCardModeChanged(PdfCardImportMode value)
    {
        // Stores the enum name, which the TryParse in LoadSettings reads back.
        _settings.Set("pdf_card_import_mode", value.ToString());
    }

    partial void OnCloudSyncEnabledChanged(bool value)
    {
        // Saved at once as "true" or "false"; the status text is rebuilt because its fallback mode
        // text depends on this flag.
        _settings.Set("cloud_sync_enabled", value ? "true" : "false");
        RefreshCloudSyncStatus();
    }

    partial void OnCloudVaultPathChanged(string value)
    {
        // The raw path is saved, then the health check reruns; an empty path hides the result.
        _settings.Set("cloud_vault_path", value);
        UpdateHealth();
    }

    partial void OnCloudDeviceNameChanged(string value)
    {
        _settings.Set("cloud_device_name", value);
    }

    partial void OnCloudLockTimeoutMinutesChanged(string value)
    {
        _settings.Set("cloud_lock_timeout_minutes", value);
    }

    /// <summary>
    /// Skipped during loading. Afterwards the trimmed, unquoted path is saved and a background
    /// check starts, which is dropped if one is already running.
    /// </summary>
    partial void OnMobileInboxPathChanged(string value)
    {
        if (!_settingsLoaded) return;

        _settings.Set("mobile_inbox_path", value.Trim().Trim('"'));
        _ = RefreshMobileInboxStatusAsync();
    }

    /// <summary>
    /// A null selection is never saved, so the stored mode stays as it was.
    /// </summary>
    partial void OnSelectedContactPhotoSyncModeChanged(ContactPhotoSyncModeOption? value)
    {
        if (value is not null)
        {
            _settings.Set("contact_photo_sync_mode", value.Value);
        }
    }

    partial void OnGoogleTagLabelSyncChanged(bool value)
    {
        _settings.Set("google_tag_label_sync", value ? "1" : "0");
    }

    partial void OnAppleTagGroupSyncChanged(bool value)
    {
        _settings.Set("apple_tag_group_sync", value ? "1" : "0");
    }

    /// <summary>
    /// IncludeCancelCommand also generates a matching cancel command. Cancellation surfaces as
    /// OperationCanceledException and gets its own message, and any other failure shows its text.
    /// </summary>
    [RelayCommand(IncludeCancelCommand = true)]
    private async Task GenerateKanaAsync(CancellationToken cancellationToken)
    {
        IsKanaBackfillRunning = true;
        KanaBackfillProgress = 0;
        KanaBackfillTotal = 0;
        KanaBackfillStatus = "対象のお客様を確認しています...";
        try
        {
            var progress = new Progress<(int done, int total)>(p =>
            {
                // Reports are posted to the UI thread and may arrive after the run has ended;
                // those are dropped so they don't overwrite the final message.
                if (!IsKanaBackfillRunning) return;
                KanaBackfillProgress = p.done;
                KanaBackfillTotal = p.total;
                KanaBackfillStatus = $"読み仮名を生成中 {p.done} / {p.total} 件...";
            });
            var result = await _kanaBackfillService.BackfillAsync(progress, cancellationToken);
            KanaBackfillStatus = $"完了しました ✓ 生成: {result.Updated}件 / スキップ: {result.Skipped}件 / 失敗: {result.Failed}件";
        }
        catch (OperationCanceledException)
        {
            KanaBackfillStatus = "中止しました（生成済みの読み仮名は保存されています）";
        }
        catch (Exception ex)
        {
            KanaBackfillStatus = $"エラーが発生しました: {ex.Message}";
        }
        finally
        {
            IsKanaBackfillRunning = false;
        }
    }

    /// <summary>
    /// Empty until CheckForUpdateAsync finds an update; OpenDownloadPage reads it.
    /// </summary>
    private string _downloadUrl = string.Empty;
}
