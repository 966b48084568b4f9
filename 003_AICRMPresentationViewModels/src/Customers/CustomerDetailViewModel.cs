/*
 * Drives the screen for a single contact. LoadAsync fills every bindable property from the
 * customer service and the lookup services, commands edit the in-memory collections, and separate
 * save commands write back the main record, the SES profile, the custom fields and the meeting
 * records. CustomerId is the shared switch. While it is 0 the contact is unsaved, so tags and
 * events are kept only on screen and replayed by SaveAsync once the create call assigns an Id,
 * while meeting records, custom fields, the SES profile and business cards refuse to act.
 * Property-change hooks keep the company dropdown, tag groups, meeting preview flags and
 * business-card preview in step with the fields they depend on. When the screen is hosted in its
 * own window, back and delete raise CloseRequested instead of navigating.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using AI_CRM.Core.Domain;
using AI_CRM.Core.Domain.Entities;
using AI_CRM.Core.Domain.Enums;
using AI_CRM.Core.Interfaces;
using AI_CRM.Core.Services;
using System.IO;
using AI_CRM.Presentation.Common;
using AI_CRM.Presentation.ViewModels;
using AI_CRM.Presentation.ViewModels.Base;
using AI_CRM.Presentation.ViewModels.Companies;
using AI_CRM.Presentation.ViewModels.Events;
using AI_CRM.Presentation.Abstractions;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace AI_CRM.Presentation.ViewModels.Customers;

public partial class CustomerDetailViewModel : ViewModelBase
{
    private readonly CustomerService _customerService;
    private readonly ISesProfileService _sesProfileService;
    private readonly ICustomFieldService _customFieldService;
    private readonly ISecureSettingsService _secureSettings;
    private readonly ITagRepository _tagRepository;
    private readonly IEventService _eventService;
    private readonly ICompanyService _companyService;
    private readonly ICloudSyncService _cloudSync;
    private readonly IMessageTemplateRepository _messageTemplateRepository;
    private readonly IUserAccountRepository _userAccountRepository;
    private readonly ICurrentUserService _currentUser;
    private readonly IScanFolderResolver _scanFolderResolver;
    private readonly IBusinessCardImageStore _businessCardImageStore;
    private readonly IPdfPageRenderer _pdfPageRenderer;
    private readonly IDialogService _dialogService;
    private readonly IFilePickerService _filePicker;
    private readonly INavigationService _navigationService;
    /// <summary>
    /// Captured by LoadAsync and used by Back in preference to the default return to the customer
    /// list; null means that default applies.
    /// </summary>
    private Action? _backAction;

    /// <summary>
    /// Besides the back button label, this flag disables company navigation and makes Back and
    /// delete raise CloseRequested instead of navigating.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(BackButtonText))]
    private bool _isHostedInWindow;

    [ObservableProperty] private CompanyItemVm? _selectedCompany;
    [ObservableProperty] private bool _isCompanyDropDownOpen;
    /// <summary>
    /// Set only while OnSelectedCompanyChanged writes the chosen name into Company, so
    /// OnCompanyChanged does not reopen the dropdown the user just picked from.
    /// </summary>
    private bool _suppressCompanyDropDown;

    // 見出し名: 姓＋空白＋名、未入力時は「（名称未設定）」
    public string HeaderName
    {
        // The emptiness test uses the unspaced concatenation, so two blank parts give the
        // placeholder; otherwise the parts are joined with a space and trimmed, e.g. last name
        // "Yamada" and empty first name gives "Yamada", not "Yamada ".
        get
        {
            var name = (LastName + FirstName);
            return !string.IsNullOrWhiteSpace(name) ? (LastName + " " + FirstName).Trim() : "（名称未設定）";
        }
    }

    // 担当者: ユーザーアカウントがあれば選択式、なければテキスト入力
    [ObservableProperty] private bool _isTeamAssignMode;
    /// <summary>
    /// Meaningful only in team mode; the first option carries a null UserId and stands for no
    /// assignee, which ApplyAssigneeTo stores as a null id and an empty name.
    /// </summary>
    [ObservableProperty] private AssigneeOption? _selectedAssignee;

    [ObservableProperty] private SnsAccountVm? _selectedSnsAccount;
    [ObservableProperty] private MeetingRecordVm? _selectedMeetingRecord;
    [ObservableProperty] private CustomerMessageHistoryVm? _selectedMessageHistory;
    [ObservableProperty] private SesProfileVm? _sesProfile;
    [ObservableProperty] private BusinessCardVm? _selectedBusinessCard;
    /// <summary>
    /// Category given to tags typed by name in AddTagAsync; tags picked from the existing list keep
    /// their own category instead.
    /// </summary>
    [ObservableProperty] private TagCategory _newTagCategory;
    // 既存タグ一覧からドロップダウンで選んだ候補（入力欄による絞り込み結果）
    [ObservableProperty] private TagVm? _selectedExistingTag;
    [ObservableProperty] private EventVm? _selectedAvailableEvent;
    [ObservableProperty] private bool _isEditingMeetingRecord;
    /// <summary>
    /// A detached copy of the record being edited, so edits reach the list item only through
    /// SaveMeetingRecordAsync and CancelMeetingRecord simply drops them.
    /// </summary>
    [ObservableProperty] private MeetingRecordVm _editingMeetingRecord = new();

    /// <summary>
    /// Every value of each enum, exposed as item sources for the SES profile selectors.
    /// </summary>
    public IEnumerable<SesRole> SesRoles { get; } = Enum.GetValues<SesRole>();
    public IEnumerable<EmploymentType> EmploymentTypes { get; } = Enum.GetValues<EmploymentType>();
    public IEnumerable<AvailabilityStatus> AvailabilityStatuses { get; } = Enum.GetValues<AvailabilityStatus>();

    public CustomerDetailViewModel(
        CustomerService customerService,
        ISesProfileService sesProfileService,
        ICustomFieldService customFieldService,
        ISecureSettingsService secureSettings,
        ITagRepository tagRepository,
        IEventService eventService,
        ICompanyService companyService,
        ICloudSyncService cloudSync,
        IMessageTemplateRepository messageTemplateRepository,
        IUserAccountRepository userAccountRepository,
        ICurrentUserService currentUser,
        IScanFolderResolver scanFolderResolver,
        IBusinessCardImageStore businessCardImageStore,
        IPdfPageRenderer pdfPageRenderer,
        IDialogService dialogService,
        IFilePickerService filePicker,
        INavigationService navigationService)
    {
        _customerService = customerService;
        _sesProfileService = sesProfileService;
        _customFieldService = customFieldService;
        _secureSettings = secureSettings;
        _tagRepository = tagRepository;
        _eventService = eventService;
        _companyService = companyService;
        _cloudSync = cloudSync;
        _messageTemplateRepository = messageTemplateRepository;
        _userAccountRepository = userAccountRepository;
        _currentUser = currentUser;
        _scanFolderResolver = scanFolderResolver;
        _businessCardImageStore = businessCardImageStore;
        _pdfPageRenderer = pdfPageRenderer;
        _dialogService = dialogService;
        _filePicker = filePicker;
        _navigationService = navigationService;

        // Option lists are read once per instance here, so settings changed later are not seen
        // until a new view model is built.
        LoadRankOptions();
        LoadSegmentOptions();
        LoadRegionOptions();

        // These two commands are built by hand, unlike the generated ones, and act on
        // SelectedSnsAccount rather than on a command parameter.
        OpenSnsCommand = new RelayCommand(OpenSns);
        RemoveSnsAccountCommand = new RelayCommand(RemoveSnsAccount);
    }

    // 別ウィンドウ表示時は「閉じる」、それ以外は「戻る」
    public string BackButtonText => IsHostedInWindow ? "閉じる" : "← 戻る";

    // 会社ボタンの文言: 未選択なら会社マスタ登録、選択済みなら会社詳細へ
    public string CompanyActionButtonText => SelectedCompany == null
        ? "＋ 会社マスタに登録"
        : "→ 会社詳細";

    // ランク・顧客の種類・地域
    private void LoadRankOptions()
    {
        // The setting holds a JSON array of strings; a missing or empty value, a JSON null, or an
        // empty array all fall through to the A–D default.
        var raw = _secureSettings.Get("rank_list");
        if (!string.IsNullOrEmpty(raw))
        {
            var list = System.Text.Json.JsonSerializer.Deserialize<List<string>>(raw);
            if (list is { Count: > 0 })
            {
                // AsReadOnly wraps the deserialized list, which no other code holds.
                RankOptions = list.AsReadOnly();
                return;
            }
        }

        RankOptions = new[] { "A", "B", "C", "D" };
    }

    public IReadOnlyList<string> RankOptions { get; private set; } = new[] { "A", "B", "C", "D" };

    private void LoadSegmentOptions()
    {
        // "（なし）" is always the first entry, ahead of any saved segments, and ResetForm selects
        // exactly this text for a new contact.
        var list = new List<string> { "（なし）" };
        var raw = _secureSettings.Get("segment_list");
        if (!string.IsNullOrEmpty(raw))
        {
            var saved = System.Text.Json.JsonSerializer.Deserialize<List<string>>(raw);
            if (saved is { Count: > 0 }) list.AddRange(saved);
        }
        // With no saved list, the only option is "（なし）".
        Segments = list.AsReadOnly();
    }

    public IReadOnlyList<string> Segments { get; private set; } = Array.Empty<string>();

    /// <summary>
    /// Prefectures and regions come from the shared JapanGeography lists rather than from settings.
    /// </summary>
    public IReadOnlyList<string> PrefectureOptions { get; } = JapanGeography.Prefectures;

    private void LoadRegionOptions()
    {
        RegionOptions = JapanGeography.Regions;
    }

    public IReadOnlyList<string> RegionOptions { get; private set; } = Array.Empty<string>();

    [ObservableProperty] private string _region = "";
    [ObservableProperty] private string _prefecture = "";
    [ObservableProperty] private string _city = "";

    // 編集中のお客様 ID（0 は新規）
    public int CustomerId { get; private set; }

    /// <summary>
    /// Both name fields raise HeaderName, so the header follows typing without any other code
    /// touching it.
    /// </summary>
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(HeaderName))] private string _lastName = "";
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(HeaderName))] private string _firstName = "";
    [ObservableProperty] private string _lastNameKana = "";
    [ObservableProperty] private string _firstNameKana = "";
    [ObservableProperty] private string _company = "";
    /// <summary>
    /// AvailableCompanies holds the full company master list; FilteredCompanies is rebuilt from it
    /// whenever the Company text changes and feeds the dropdown.
    /// </summary>
    [ObservableProperty] private ObservableCollection<CompanyItemVm> _availableCompanies = new();
    [ObservableProperty] private ObservableCollection<CompanyItemVm> _filteredCompanies = new();
    [ObservableProperty] private string _title = "";
    [ObservableProperty] private string _address = "";
    [ObservableProperty] private string _webUrl = "";
    [ObservableProperty] private string _segment = string.Empty;
    [ObservableProperty] private string _rank = string.Empty;
    [ObservableProperty] private string _memo = "";
    [ObservableProperty] private string _createdAtDisplay = "";
    [ObservableProperty] private ObservableCollection<AssigneeOption> _assigneeOptions = new();
    /// <summary>
    /// Used as the assignee only when no user accounts exist, which is when IsTeamAssignMode is
    /// false.
    /// </summary>
    [ObservableProperty] private string _assignedToText = "";

    // クライアント情報
    [ObservableProperty] private ObservableCollection<EmailAddressVm> _emailAddresses = new();
    [ObservableProperty] private ObservableCollection<SnsAccountVm> _snsAccounts = new();

    [ObservableProperty] private ObservableCollection<MeetingRecordVm> _meetingRecords = new();
    [ObservableProperty] private ObservableCollection<CustomerMessageHistoryVm> _messageHistories = new();
    [ObservableProperty] private ObservableCollection<TagVm> _tags = new();
    [ObservableProperty] private ObservableCollection<TagGroupVm> _tagGroups = new();
    [ObservableProperty] private ObservableCollection<EventVm> _events = new();

    [ObservableProperty] private ObservableCollection<CustomFieldItemVm> _customFields = new();
    [ObservableProperty] private ObservableCollection<PhoneNumberVm> _phoneNumbers = new();
    [ObservableProperty] private ObservableCollection<BusinessCardVm> _businessCards = new();
    /// <summary>
    /// PreviewPages holds file paths to show: the image itself, or one rendered page image per PDF
    /// page.
    /// </summary>
    [ObservableProperty] private ObservableCollection<string> _previewPages = new();
    /// <summary>
    /// Rendered PDF page files this instance owns; they are handed back to the renderer for
    /// deletion the next time a preview loads.
    /// </summary>
    private readonly List<string> _previewTempPages = new();

    [ObservableProperty] private string _newTagName = "";
    [ObservableProperty] private ObservableCollection<TagVm> _availableTags = new();
    [ObservableProperty] private string _tagFilterText = "";
    /// <summary>
    /// Existing tags not yet on the contact, shown in the pick dropdown; reassigned only when its
    /// Id sequence actually changes.
    /// </summary>
    [ObservableProperty] private ObservableCollection<TagVm> _tagCandidates = new();

    [ObservableProperty] private ObservableCollection<EventVm> _availableEvents = new();

    /// <summary>
    /// Groups follow the order of TagCategoryPalette.Ordered and skip categories with no tags, so a
    /// tag whose category is not in that palette shows in no group. The whole collection is
    /// replaced because it is rebuilt from scratch.
    /// </summary>
    private void RebuildTagGroups()
    {
        var groups = new ObservableCollection<TagGroupVm>();
        foreach (var (category, label, color) in TagCategoryPalette.Ordered)
        {
            var list = Tags.Where(t => t.Category == category).ToList();
            if (list.Count > 0) groups.Add(new TagGroupVm(label, color, list));
        }
        TagGroups = groups;
        // The candidate list depends on Tags, so any regrouping also refreshes it.
        RefreshTagCandidates();
    }

    // 選択中の名刺のプレビュー（PDF はページ画像に変換）
    private async Task LoadPreviewAsync(BusinessCardVm? card)
    {
        // Old pages and temp files are cleared first, so choosing no card, or a card whose file is
        // missing, leaves an empty preview.
        PreviewPages.Clear();
        CleanupPreviewTempPages();
        if (card == null) return;

        var path = _businessCardImageStore.ResolvePath(card.ImagePath);
        // The stored path is resolved before the cloud sync call fetches the file, and existence
        // is then checked on the resolved local path.
        await _cloudSync.EnsureImageAvailableAsync(card.ImagePath);
        if (!File.Exists(path)) return;

        try
        {
            if (card.IsPdf)
            {
                // Page files are recorded in _previewTempPages before they are shown, so they get
                // cleaned up even if adding them to the preview fails.
                var pages = await _pdfPageRenderer.RasterizePagesAsync(path, 800);
                _previewTempPages.AddRange(pages);
                foreach (var page in pages) PreviewPages.Add(page);
            }
            else
            {
                PreviewPages.Add(path);
            }
        }
        catch
        {
            // Any rendering or loading failure ends in an empty preview rather than a partial one.
            PreviewPages.Clear();
        }
    }

    /// <summary>
    /// Returns at once when nothing was rendered, so images and empty selections never call the
    /// renderer.
    /// </summary>
    private void CleanupPreviewTempPages()
    {
        if (_previewTempPages.Count == 0) return;
        _pdfPageRenderer.CleanupTemp(_previewTempPages);
        _previewTempPages.Clear();
    }

    // 既存タグ候補を更新（追加済みのタグは除外）
    private void RefreshTagCandidates()
    {
        // TagPickerFilter.Candidates works from all tags and the tags already on the contact, and
        // the result is compared by Id order with the current list.
        var filtered = TagPickerFilter.Candidates(AvailableTags, Tags).ToList();
        // 呼び出しコストを削減：変化がなかったら再作成しない
        if (filtered.Select(t => t.Id).SequenceEqual(TagCandidates.Select(t => t.Id))) return;
        TagCandidates = new ObservableCollection<TagVm>(filtered);
    }
    // --- 記録プレビュー / 記録プレースホルダ ---
    public bool ShowMeetingPreview => !IsEditingMeetingRecord && SelectedMeetingRecord != null;
    /// <summary>
    /// The two flags are never both true, and both are false while a record is being edited; the
    /// change hooks for the selection and the edit flag raise both.
    /// </summary>
    public bool ShowMeetingPlaceholder => !IsEditingMeetingRecord && SelectedMeetingRecord == null;

    public IRelayCommand OpenSnsCommand { get; }
    public IRelayCommand RemoveSnsAccountCommand { get; }

    /// <summary>
    /// Read from the current user service on every access; no change notification is raised for it.
    /// </summary>
    public bool IsAdmin => _currentUser.IsAdmin;

    /// <summary>
    /// Every path sets CustomerId first, so later commands see whether the contact is saved.
    /// </summary>
    public async Task LoadAsync(int customerId, Action? backAction = null)
    {
        _backAction = backAction;
        CustomerId = customerId;
        // For a new contact the form is reset and only the lookup lists load; IsBusy is not set on
        // this path.
        if (customerId == 0)
        {
            ResetForm();
            await LoadAvailableTagsAsync();
            await LoadAvailableEventsAsync();
            await LoadAvailableCompaniesAsync();
            await LoadAssigneeOptionsAsync(null, string.Empty);
            return;
        }

        // IsBusy stays true while the fields are filled, which keeps OnCompanyChanged from opening
        // the company dropdown as Company is set below.
        IsBusy = true;
        try
        {
            var customer = await _customerService.GetWithDetailsAsync(customerId);
            // A missing customer returns with the earlier field values left in place.
            if (customer == null) return;

            LastName = customer.LastName;
            FirstName = customer.FirstName;
            LastNameKana = customer.LastNameKana;
            FirstNameKana = customer.FirstNameKana;
            Company = customer.Company;
            Title = customer.Title;
            Address = customer.Address;
            WebUrl = customer.WebUrl;
            // Segment is stored in one form and shown in another; SegmentDisplay converts it here
            // and converts it back in SaveAsync.
            Segment = SegmentDisplay.ToDisplay(customer.Segment);
            Rank = customer.Rank;
            Region = customer.Region;
            Prefecture = customer.Prefecture;
            City = customer.City;
            Memo = customer.Memo;
            AssignedToText = customer.AssignedTo;
            // An unset creation time shows as blank; otherwise it is converted to local time and
            // shown as year/month/day hour:minute.
            CreatedAtDisplay = customer.CreatedAt != default
                ? customer.CreatedAt.ToLocalTime().ToString("yyyy/MM/dd HH:mm")
                : "";

            EmailAddresses = new ObservableCollection<EmailAddressVm>(customer.EmailAddresses.Select(e =>
                new EmailAddressVm { Id = e.Id, Address = e.Value, Label = e.Label, IsPrimary = e.IsPrimary }));
            SnsAccounts = new ObservableCollection<SnsAccountVm>(customer.SnsAccounts.Select(s =>
                new SnsAccountVm { Id = s.Id, Kind = s.Kind, HandleOrUrl = s.HandleOrUrl }));
            MeetingRecords = new ObservableCollection<MeetingRecordVm>(customer.MeetingRecords.Select(m =>
                new MeetingRecordVm { Id = m.Id, Title = m.Title, MeetingAt = m.MeetingAt, MarkdownBody = m.MarkdownBody }));

            // Message history comes from the template repository rather than from the customer
            // entity.
            var histories = await _messageTemplateRepository.GetSendHistoriesByCustomerIdAsync(customerId);
            MessageHistories = new ObservableCollection<CustomerMessageHistoryVm>(histories.Select(h =>
            {
                // Only the first detail row gives the status and error; a history with no details
                // gets the default status and a null error.
                var detail = h.Details.FirstOrDefault();
                return new CustomerMessageHistoryVm
                {
                    SentAt = h.SentAt.ToLocalTime(),
                    Subject = h.Subject,
                    Body = h.Body,
                    Status = detail?.Status ?? default,
                    ErrorMessage = detail?.ErrorMessage
                };
            }));
            SelectedMessageHistory = null;

            // A link whose Tag is missing becomes a tag with Id 0 and an empty name instead of
            // being skipped.
            Tags = new ObservableCollection<TagVm>(customer.CustomerTags.Select(ct => new TagVm
            {
                Id = ct.Tag?.Id ?? 0,
                Name = ct.Tag?.Name ?? "",
                Category = ct.Tag?.Category ?? default
            }));
            // Likewise, a missing event keeps the row, with Id 0 and today's date.
            this.Events = new ObservableCollection<EventVm>(customer.CustomerEvents.Select(ce => new EventVm
            {
                Id = ce.Event?.Id ?? 0,
                Name = ce.Event?.Name ?? "",
                EventDate = ce.Event?.EventDate ?? DateTime.Today,
                Location = ce.Event?.Location ?? ""
            }));

            // SesProfile is always non-null after a load; the opt-out flag comes from the customer
            // itself, not from the profile row.
            if (customer.SesProfile != null)
            {
                SesProfile = new SesProfileVm
                {
                    Id = customer.SesProfile.Id,
                    SesRole = customer.SesProfile.SesRole,
                    EmploymentType = customer.SesProfile.EmploymentType,
                    YearsOfExperience = customer.SesProfile.YearsOfExperience,
                    AvailabilityStatus = customer.SesProfile.AvailabilityStatus,
                    AvailableFrom = customer.SesProfile.AvailableFrom,
                    WorkLocation = customer.SesProfile.WorkLocation,
                    NearestStation = customer.SesProfile.NearestStation,
                    MonthlyRate = customer.SesProfile.MonthlyRate,
                    IsOptedOut = customer.IsOptedOut
                };
            }
            else
            {
                SesProfile = new SesProfileVm { IsOptedOut = customer.IsOptedOut };
            }

            // Newest scans come first; AddBusinessCardAsync inserts at index 0 to keep that order.
            BusinessCards = new ObservableCollection<BusinessCardVm>(customer.BusinessCards
                .OrderByDescending(b => b.ScannedAt)
                .Select(b => new BusinessCardVm { Id = b.Id, ImagePath = b.ImagePath, ScannedAt = b.ScannedAt }));
            PhoneNumbers = new ObservableCollection<PhoneNumberVm>(customer.PhoneNumbers.Select(p =>
                new PhoneNumberVm { Id = p.Id, Value = p.Value, Label = p.Label }));

            // The available companies must be loaded before the exact-name match below, and the
            // assignee options need both the stored user id and the stored name.
            await LoadCustomFieldsAsync(customerId);
            await LoadAvailableTagsAsync();
            await LoadAvailableEventsAsync();
            await LoadAvailableCompaniesAsync();
            await LoadAssigneeOptionsAsync(customer.AssignedUserId, customer.AssignedTo);

            // The match is exact and case-sensitive; a name missing from the master list leaves
            // SelectedCompany null, so SaveAsync will get or create it.
            if (!string.IsNullOrWhiteSpace(customer.Company))
                SelectedCompany = AvailableCompanies.FirstOrDefault(c => c.Name == customer.Company);
        }
        finally { IsBusy = false; }
    }

    private async Task LoadCustomFieldsAsync(int customerId)
    {
        var defs = await _customFieldService.GetDefinitionsAsync();
        var values = await _customFieldService.GetValuesDictAsync(customerId);
        // Only active definitions are shown, in DisplayOrder; values are looked up by FieldKey,
        // and a field with no stored value shows as empty.
        CustomFields = new ObservableCollection<CustomFieldItemVm>(defs
            .Where(d => d.IsActive)
            .OrderBy(d => d.DisplayOrder)
            .Select(d => new CustomFieldItemVm
            {
                DefinitionId = d.Id,
                FieldName = d.FieldName,
                FieldType = d.FieldType,
                Value = values.TryGetValue(d.FieldKey, out var value) ? value : string.Empty
            }));
    }

    [RelayCommand]
    private async Task SaveCustomFieldsAsync()
    {
        // Does nothing for an unsaved contact; otherwise every shown field is written, empty ones
        // included, one service call each.
        if (CustomerId == 0) return;
        foreach (var field in CustomFields)
            await _customFieldService.SetValueAsync(CustomerId, field.DefinitionId, field.Value);
    }

    /// <summary>
    /// Tag candidates depend on this list, so they are refreshed straight after it is replaced.
    /// </summary>
    private async Task LoadAvailableTagsAsync()
    {
        var tags = await _tagRepository.GetAllAsync();
        AvailableTags = new ObservableCollection<TagVm>(tags.Select(t => new TagVm { Id = t.Id, Name = t.Name, Category = t.Category }));
        RefreshTagCandidates();
    }

    private async Task LoadAvailableEventsAsync()
    {
        var events = await _eventService.GetAllEventsAsync();
        AvailableEvents = new ObservableCollection<EventVm>(events.Select(e =>
            new EventVm { Id = e.Id, Name = e.Name, EventDate = e.EventDate, Location = e.Location }));
    }

    private async Task LoadAvailableCompaniesAsync()
    {
        var companies = await _companyService.GetAllAsync();
        AvailableCompanies = new ObservableCollection<CompanyItemVm>(companies.Select(CompanyItemVm.FromEntity));
        RebuildFilteredCompanies();
    }

    /// <summary>
    /// A blank Company shows every company; otherwise the dropdown keeps names containing the
    /// trimmed text, ignoring case.
    /// </summary>
    private void RebuildFilteredCompanies()
    {
        var keyword = Company?.Trim();
        IEnumerable<CompanyItemVm> source = string.IsNullOrWhiteSpace(keyword)
            ? AvailableCompanies
            : AvailableCompanies.Where(c => c.Name.Contains(keyword!, StringComparison.OrdinalIgnoreCase));
        FilteredCompanies = new ObservableCollection<CompanyItemVm>(source);
    }

    private async Task LoadAssigneeOptionsAsync(Guid? assignedUserId, string? assignedToName)
    {
        // Users are sorted by display name, so option order does not depend on repository order.
        var users = (await _userAccountRepository.GetAllAsync(false)).OrderBy(u => u.DisplayName).ToList();
        // Team mode exists only when at least one user account is returned; otherwise the options
        // are emptied and free-text entry is used.
        IsTeamAssignMode = users.Count > 0;
        if (!IsTeamAssignMode)
        {
            AssigneeOptions = new();
            SelectedAssignee = null;
            return;
        }

        // Index 0 is always the no-assignee option with a null UserId, which is the fallback
        // selection below.
        var options = new List<AssigneeOption> { new AssigneeOption(null, "（未設定）") };
        options.AddRange(users.Select(u => new AssigneeOption(u.Id, u.DisplayName)));
        AssigneeOptions = new ObservableCollection<AssigneeOption>(options);

        // Selection tries the stored user id first, then the stored name, ignoring case and
        // surrounding spaces, among real users only, e.g. id null and name " sales1 " selects the
        // "Sales1" option; otherwise it falls back to "（未設定）".
        var selected = assignedUserId.HasValue
            ? AssigneeOptions.FirstOrDefault(o => o.UserId == assignedUserId)
            : null;
        selected ??= (!string.IsNullOrWhiteSpace(assignedToName)
            ? AssigneeOptions.FirstOrDefault(o => o.UserId.HasValue
                && string.Equals(o.DisplayName, assignedToName!.Trim(), StringComparison.OrdinalIgnoreCase))
            : null) ?? AssigneeOptions[0];
        SelectedAssignee = selected;
    }

    /// <summary>
    /// Writes the assignee chosen on screen into the entity, in whichever mode
    /// LoadAssigneeOptionsAsync set up.
    /// </summary>
    private void ApplyAssigneeTo(Customer customer)
    {
        if (IsTeamAssignMode)
        {
            // Picking "（未設定）" stores a null id and an empty name, so the name never disagrees with
            // the id.
            customer.AssignedUserId = SelectedAssignee?.UserId;
            customer.AssignedTo = SelectedAssignee?.UserId.HasValue == true ? SelectedAssignee.DisplayName : string.Empty;
            return;
        }

        // Free-text mode stores the trimmed text and leaves AssignedUserId as it was on the
        // entity.
        customer.AssignedTo = AssignedToText.Trim();
    }

    [RelayCommand]
    private async Task SaveAsync()
    {
        IsBusy = true;
        try
        {
            // Read before anything else, because a create below changes CustomerId.
            var isNew = CustomerId == 0;

            // 会社名が入力されていてマスタ未選択なら、会社マスタから取得または作成する
            if (!string.IsNullOrWhiteSpace(Company) && SelectedCompany == null)
            {
                // Setting SelectedCompany runs OnSelectedCompanyChanged, which replaces Company
                // with the master record's name, so the name saved below is the master spelling.
                var synced = await _companyService.GetOrCreateAsync(Company.Trim());
                SelectedCompany = CompanyItemVm.FromEntity(synced);
            }

            // The create and update branches copy the same fields; the SES profile, custom fields
            // and meeting records are not saved here but by their own commands.
            if (isNew)
            {
                var customer = new Customer
                {
                    LastName = LastName,
                    FirstName = FirstName,
                    LastNameKana = LastNameKana,
                    FirstNameKana = FirstNameKana,
                    Company = Company,
                    CompanyId = SelectedCompany?.Id,
                    Title = Title,
                    Address = Address,
                    WebUrl = WebUrl,
                    Segment = SegmentDisplay.ToStored(Segment),
                    Rank = Rank,
                    Region = Region,
                    Prefecture = Prefecture,
                    City = City,
                    Memo = Memo,
                    SnsAccounts = SnsAccounts.Select(a => new SnsAccount { Kind = a.Kind, HandleOrUrl = a.HandleOrUrl }).ToList()
                };
                ApplyAssigneeTo(customer);
                var saved = await _customerService.CreateCustomerAsync(customer);
                // From here CustomerId is non-zero, so later tag, event and card commands go
                // straight to the database.
                CustomerId = saved.Id;

                // 保存前に追加したタグとイベントを反映（タグは保存後の Id を控え、削除で使う）
                foreach (var tag in Tags.ToList())
                {
                    await _customerService.AddTagAsync(CustomerId, tag.Name, tag.Category);
                    tag.Id = (await _tagRepository.FindByNormalizedNameAsync(tag.Name))!.Id;
                }
                // Events picked before the first save are linked now, all with the current UTC
                // time.
                foreach (var ev in this.Events.ToList())
                    await _eventService.LinkCustomerAsync(CustomerId, ev.Id, DateTime.UtcNow);
            }
            else
            {
                // The entity is reloaded and overwritten field by field; if it no longer exists,
                // the method returns before phones and e-mails are written.
                var customer = await _customerService.GetCustomerByIdAsync(CustomerId);
                // Returning here is still inside the try, so finally clears IsBusy.
                if (customer == null) return;
                customer.LastName = LastName;
                customer.FirstName = FirstName;
                customer.LastNameKana = LastNameKana;
                customer.FirstNameKana = FirstNameKana;
                customer.Company = Company;
                customer.CompanyId = SelectedCompany?.Id;
                customer.Title = Title;
                customer.Address = Address;
                customer.WebUrl = WebUrl;
                customer.Segment = SegmentDisplay.ToStored(Segment);
                customer.Rank = Rank;
                customer.Region = Region;
                customer.Prefecture = Prefecture;
                customer.City = City;
                customer.Memo = Memo;
                // SNS は画面の一覧で丸ごと置き換える（外した行は保存時に削除される）。
                customer.SnsAccounts.Clear();
                foreach (var a in SnsAccounts) customer.SnsAccounts.Add(new SnsAccount { Kind = a.Kind, HandleOrUrl = a.HandleOrUrl });
                ApplyAssigneeTo(customer);
                customer.UpdatedAt = DateTime.UtcNow;
                await _customerService.UpdateCustomerAsync(customer);
            }

            // 電話番号置換（編集画面の一覧を DB にまとめて反映）
            var phoneEntities = PhoneNumbers.Select(p => new PhoneNumber { Value = p.Value, Label = p.Label });
            // Phones and e-mails replace the stored sets wholesale from the screen lists; the view
            // model Ids are not passed, only values, labels and the primary flag.
            await _customerService.ReplacePhoneNumbersAsync(CustomerId, phoneEntities);
            var emailEntities = EmailAddresses.Select(e => new EmailAddress { Value = e.Address, IsPrimary = e.IsPrimary, Label = e.Label });
            await _customerService.ReplaceEmailAddressesAsync(CustomerId, emailEntities);
        }
        finally { IsBusy = false; }
    }

    [RelayCommand]
    private async Task SaveSesProfileAsync()
    {
        // Needs a saved contact; SesProfile is non-null after any load or reset.
        if (CustomerId == 0 || SesProfile == null) return;
        IsBusy = true;
        try
        {
            // The profile Id goes along so the upsert can tell an existing row from a new one (Id
            // 0 after a reset); the opt-out flag is not part of it and is changed only by
            // ToggleOptOutAsync.
            var profile = new SesProfile
            {
                Id = SesProfile.Id,
                CustomerId = CustomerId,
                SesRole = SesProfile.SesRole,
                EmploymentType = SesProfile.EmploymentType,
                YearsOfExperience = SesProfile.YearsOfExperience,
                AvailabilityStatus = SesProfile.AvailabilityStatus,
                AvailableFrom = SesProfile.AvailableFrom,
                WorkLocation = SesProfile.WorkLocation,
                NearestStation = SesProfile.NearestStation,
                MonthlyRate = SesProfile.MonthlyRate
            };

            await _sesProfileService.UpsertAsync(CustomerId, profile);
        }
        finally { IsBusy = false; }
    }

    [RelayCommand]
    private void AddSnsAccount() => SnsAccounts.Add(new SnsAccountVm());

    /// <summary>
    /// With nothing selected this does nothing.
    /// </summary>
    private void RemoveSnsAccount()
    {
        if (SelectedSnsAccount != null)
            SnsAccounts.Remove(SelectedSnsAccount);
    }

    [RelayCommand]
    private void AddPhoneNumber() => PhoneNumbers.Add(new PhoneNumberVm());

    /// <summary>
    /// The generated commands for removing phones and e-mails take the row as a parameter and
    /// ignore null.
    /// </summary>
    [RelayCommand]
    private void RemovePhoneNumber(PhoneNumberVm phone)
    {
        if (phone != null) PhoneNumbers.Remove(phone);
    }

    [RelayCommand]
    private void AddEmailAddress() => EmailAddresses.Add(new EmailAddressVm());

    [RelayCommand]
    private void RemoveEmailAddress(EmailAddressVm email)
    {
        if (email != null) EmailAddresses.Remove(email);
    }

    /// <summary>
    /// Needs a saved contact. The flag on screen is flipped only after the service call returns, so
    /// a failing call leaves it showing the stored state.
    /// </summary>
    [RelayCommand]
    private async Task ToggleOptOutAsync()
    {
        if (CustomerId == 0 || SesProfile == null) return;
        IsBusy = true;
        try
        {
            if (SesProfile.IsOptedOut)
            {
                await _sesProfileService.OptInAsync(CustomerId);
                SesProfile.IsOptedOut = false;
            }
            else
            {
                await _sesProfileService.OptOutAsync(CustomerId);
                SesProfile.IsOptedOut = true;
            }
        }
        finally { IsBusy = false; }
    }

    /// <summary>
    /// The SNS link opens only if a URL can be built and parses as an absolute http or https URI;
    /// anything else is silently ignored.
    /// </summary>
    private void OpenSns()
    {
        var sns = SelectedSnsAccount;
        if (sns == null || string.IsNullOrWhiteSpace(sns.HandleOrUrl)) return;
        var url = BuildSnsUrl(sns);
        if (string.IsNullOrWhiteSpace(url)) return;
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)) return;
        if (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp) return;
        // UseShellExecute hands the URL to the system's default browser.
        Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
    }

    /// <summary>
    /// Input that is already an http or https URL passes through unchanged; otherwise the trimmed
    /// handle is placed into the service's profile URL.
    /// </summary>
    private static string BuildSnsUrl(SnsAccountVm sns)
    {
        var handle = sns.HandleOrUrl.Trim();
        if (handle.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
            || handle.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            return handle;

        return sns.Kind switch
        {
            SnsKind.Line => $"https://line.me/ti/p/~{handle}",
            SnsKind.Facebook => $"https://www.facebook.com/{handle}",
            SnsKind.Instagram => $"https://www.instagram.com/{handle.TrimStart('@')}",
            SnsKind.YouTube => $"https://www.youtube.com/@{handle}",
            SnsKind.Twitter => $"https://x.com/{handle.TrimStart('@')}",
            SnsKind.LinkedIn => $"https://www.linkedin.com/in/{handle}",
            _ => handle
        };
    }

    public static IEnumerable<SnsKind> SnsKinds { get; } = Enum.GetValues<SnsKind>();

    /// <summary>
    /// When no company is selected, the button first registers or fetches the typed company and
    /// selects it without navigating; a second press opens the company editor.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanNavigateToCompany))]
    private async Task NavigateToCompany()
    {
        if (SelectedCompany == null)
        {
            if (string.IsNullOrWhiteSpace(Company)) return;
            var entity = await _companyService.GetOrCreateAsync(Company.Trim());
            SelectedCompany = CompanyItemVm.FromEntity(entity);
        }
        else
        {
            _navigationService.NavigateToCompanyEditor(SelectedCompany.Id);
        }
    }

    /// <summary>
    /// With no selection the button needs some typed text; with a selection it is disabled while
    /// hosted in a separate window.
    /// </summary>
    private bool CanNavigateToCompany() => SelectedCompany == null ? !string.IsNullOrWhiteSpace(Company) : !IsHostedInWindow;
    /// <summary>
    /// Text that no longer matches the selected company's name clears the selection, so SaveAsync
    /// gets or creates the company by that text; typing also refilters the list and refreshes the
    /// button state and label.
    /// </summary>
    partial void OnCompanyChanged(string value)
    {
        if (SelectedCompany != null && SelectedCompany.Name != value) SelectedCompany = null;
        RebuildFilteredCompanies();
        // The dropdown opens only for the user's own typing: not while a selection writes the
        // name, not while loading, and not for blank text.
        if (!_suppressCompanyDropDown && !IsBusy && !string.IsNullOrWhiteSpace(value))
            IsCompanyDropDownOpen = true;
        NavigateToCompanyCommand.NotifyCanExecuteChanged();
        OnPropertyChanged(nameof(CompanyActionButtonText));
    }

    /// <summary>
    /// The two meeting flags depend on both the selection and the edit mode, so each change hook
    /// raises both.
    /// </summary>
    partial void OnSelectedMeetingRecordChanged(MeetingRecordVm? value)
    {
        OnPropertyChanged(nameof(ShowMeetingPreview));
        OnPropertyChanged(nameof(ShowMeetingPlaceholder));
    }

    partial void OnIsEditingMeetingRecordChanged(bool value)
    {
        OnPropertyChanged(nameof(ShowMeetingPreview));
        OnPropertyChanged(nameof(ShowMeetingPlaceholder));
    }

    /// <summary>
    /// Clearing the selection leaves the typed company text as it is.
    /// </summary>
    partial void OnSelectedCompanyChanged(CompanyItemVm? value)
    {
        if (value != null)
        {
            // The suppress flag stays set only for the nested OnCompanyChanged call triggered by
            // this assignment.
            _suppressCompanyDropDown = true;
            Company = value.Name;
            _suppressCompanyDropDown = false;
            IsCompanyDropDownOpen = false;
        }
        NavigateToCompanyCommand.NotifyCanExecuteChanged();
        OnPropertyChanged(nameof(CompanyActionButtonText));
    }

    /// <summary>
    /// Fires only when Tags is replaced; adding to or removing from the collection does not, which
    /// is why the tag commands call RebuildTagGroups themselves.
    /// </summary>
    partial void OnTagsChanged(ObservableCollection<TagVm> value) => RebuildTagGroups();

    partial void OnIsHostedInWindowChanged(bool value)
    {
        NavigateToCompanyCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// The preview load runs without being awaited, so the selection change returns at once and the
    /// preview fills in later.
    /// </summary>
    partial void OnSelectedBusinessCardChanged(BusinessCardVm? value) => _ = LoadPreviewAsync(value);

    /// <summary>
    /// Assigning new collections here raises their change hooks, so tag groups and candidates are
    /// rebuilt as well.
    /// </summary>
    private void ResetForm()
    {
        LastName = ""; FirstName = ""; LastNameKana = ""; FirstNameKana = "";
        // Picks the first of the options still loaded; LoadAsync replaces them straight after with
        // LoadAssigneeOptionsAsync.
        AssignedToText = ""; SelectedAssignee = AssigneeOptions.FirstOrDefault();
        Company = "";
        SelectedCompany = null;
        Title = ""; Address = ""; WebUrl = "";
        // Matches the first entry that LoadSegmentOptions always puts in Segments.
        Segment = "（なし）";
        Rank = string.Empty;
        Region = ""; Prefecture = ""; City = "";
        Memo = ""; CreatedAtDisplay = "";
        EmailAddresses = new(); SnsAccounts = new();
        PhoneNumbers = new();
        MeetingRecords = new(); Tags = new(); Events = new();
        SelectedMeetingRecord = null;
        BusinessCards = new(); SelectedBusinessCard = null;
        MessageHistories = new(); SelectedMessageHistory = null;
        SesProfile = new SesProfileVm();
        CustomFields = new();
    }

    // --- 記録操作 ---
    [RelayCommand]
    private void AddMeetingRecord()
    {
        // Id 0 marks the draft as new for SaveMeetingRecordAsync; the date defaults to today.
        EditingMeetingRecord = new MeetingRecordVm { MeetingAt = DateTime.Today };
        IsEditingMeetingRecord = true;
    }

    [RelayCommand]
    private void EditMeetingRecord(MeetingRecordVm item)
    {
        if (item == null) return;
        // A copy is edited so the list item stays unchanged until the save succeeds.
        EditingMeetingRecord = new MeetingRecordVm
        {
            Id = item.Id,
            Title = item.Title,
            MeetingAt = item.MeetingAt,
            MarkdownBody = item.MarkdownBody
        };
        IsEditingMeetingRecord = true;
    }

    /// <summary>
    /// Does nothing for an unsaved contact; the editor stays open if a service call throws, because
    /// the edit flag is cleared only at the end.
    /// </summary>
    [RelayCommand]
    private async Task SaveMeetingRecordAsync()
    {
        if (CustomerId == 0) return;
        if (EditingMeetingRecord.Id == 0)
        {
            var record = new MeetingRecord
            {
                Title = EditingMeetingRecord.Title,
                MeetingAt = EditingMeetingRecord.MeetingAt,
                MarkdownBody = EditingMeetingRecord.MarkdownBody
            };
            // The list item takes record.Id as it stands after the call, so it carries whatever Id
            // the service leaves on the entity.
            await _customerService.AddMeetingRecordAsync(CustomerId, record);
            MeetingRecords.Add(new MeetingRecordVm
            {
                Id = record.Id,
                Title = record.Title,
                MeetingAt = record.MeetingAt,
                MarkdownBody = record.MarkdownBody
            });
        }
        else
        {
            var record = new MeetingRecord
            {
                Id = EditingMeetingRecord.Id,
                CustomerId = CustomerId,
                Title = EditingMeetingRecord.Title,
                MeetingAt = EditingMeetingRecord.MeetingAt,
                MarkdownBody = EditingMeetingRecord.MarkdownBody
            };
            // After the update, the matching list item is changed in place rather than replaced,
            // so the current selection stays on it.
            await _customerService.UpdateMeetingRecordAsync(record);
            var existing = MeetingRecords.FirstOrDefault(m => m.Id == record.Id);
            if (existing != null)
            {
                existing.Title = record.Title;
                existing.MeetingAt = record.MeetingAt;
                existing.MarkdownBody = record.MarkdownBody;
            }
        }
        IsEditingMeetingRecord = false;
    }

    [RelayCommand]
    private void CancelMeetingRecord()
    {
        // Leaving edit mode discards the detached copy; nothing is written.
        IsEditingMeetingRecord = false;
    }

    [RelayCommand]
    private async Task DeleteMeetingRecordAsync(MeetingRecordVm item)
    {
        // Records without an Id have never been stored, so there is nothing to delete.
        if (item == null || item.Id == 0) return;
        var confirm = await _dialogService.ConfirmAsync(
            $"記録「{item.Title}」を削除しますか？",
            "記録の削除確認",
            DialogIcon.Warning);
        if (!confirm) return;
        // The database row goes first; the list and selection change only after that call returns.
        await _customerService.DeleteMeetingRecordAsync(item.Id);
        MeetingRecords.Remove(item);
        if (SelectedMeetingRecord == item) SelectedMeetingRecord = null;
    }

    [RelayCommand]
    private async Task AddTagAsync(string? tagName)
    {
        // A command parameter takes precedence over the text box; only the text box is cleared
        // afterwards.
        var name = tagName ?? NewTagName;
        if (string.IsNullOrWhiteSpace(name)) return;
        // Duplicates are checked by exact, case-sensitive name among the tags on screen.
        if (Tags.Any(t => t.Name == name)) return;
        if (CustomerId == 0)
        {
            // 未保存の顧客は画面上のみ追加（保存時に DB へ反映）
            Tags.Add(new TagVm { Name = name, Category = NewTagCategory });
        }
        else
        {
            // For a saved contact the link is written before the chip appears; the chip carries
            // the stored tag's Id, which RemoveTagAsync unlinks.
            await _customerService.AddTagAsync(CustomerId, name, NewTagCategory);
            var saved = await _tagRepository.FindByNormalizedNameAsync(name);
            Tags.Add(new TagVm { Id = saved!.Id, Name = name, Category = NewTagCategory });
        }
        NewTagName = "";
        // Needed because Tags.Add does not trigger OnTagsChanged.
        RebuildTagGroups();
    }

    [RelayCommand]
    private async Task RemoveTagAsync(TagVm tag)
    {
        if (tag == null) return;
        // Unsaved contacts have only on-screen tags, so just the list changes.
        if (CustomerId != 0) await _customerService.RemoveTagAsync(CustomerId, tag.Id);
        Tags.Remove(tag);
        RebuildTagGroups();
    }

    // 既存タグ一覧からドロップダウンで選んだ候補を追加（新規作成はしない・追加済みは弾く）
    [RelayCommand]
    private async Task AddExistingTagAsync()
    {
        // The dropdown choice is used only if its normalized name equals the normalized filter
        // text; otherwise an exact match is looked up among the current candidates, and no match
        // means nothing is added.
        var normalized = TagNameNormalizer.Normalize(TagFilterText);
        var isExactMatch = SelectedExistingTag is { } selected
            && TagNameNormalizer.Normalize(selected.Name) == normalized;
        var tag = isExactMatch ? SelectedExistingTag : TagPickerFilter.FindExact(TagCandidates, TagFilterText);
        if (tag == null) return;
        // Duplicates are checked by Id here, since existing tags always have one.
        if (Tags.Any(t => t.Id == tag.Id)) return;
        if (CustomerId == 0)
        {
            // 未保存の顧客は画面上のみ追加（保存時に DB へ反映）
            Tags.Add(new TagVm { Id = tag.Id, Name = tag.Name, Category = tag.Category });
        }
        else
        {
            await _customerService.AddTagAsync(CustomerId, tag.Name, tag.Category);
            Tags.Add(new TagVm { Id = tag.Id, Name = tag.Name, Category = tag.Category });
        }
        // Clearing both fields resets the picker for the next entry.
        TagFilterText = "";
        SelectedExistingTag = null;
        RebuildTagGroups();
    }

    [RelayCommand]
    private async Task AddEventAsync()
    {
        // Duplicates are checked by event Id; unsaved contacts keep the event only on screen until
        // SaveAsync links it.
        if (SelectedAvailableEvent == null) return;
        if (Events.Any(e => e.Id == SelectedAvailableEvent.Id)) return;
        var ev = SelectedAvailableEvent;
        if (CustomerId != 0)
            await _eventService.LinkCustomerAsync(CustomerId, ev.Id, DateTime.UtcNow);
        Events.Add(new EventVm { Id = ev.Id, Name = ev.Name, EventDate = ev.EventDate, Location = ev.Location });
        // Clearing the selection resets the event picker for the next choice.
        SelectedAvailableEvent = null;
    }

    [RelayCommand]
    private async Task RemoveEventAsync(EventVm ev)
    {
        if (ev == null) return;
        // The link is removed from storage only for a saved contact; the list always drops the
        // row.
        if (CustomerId != 0) await _eventService.UnlinkCustomerAsync(CustomerId, ev.Id);
        Events.Remove(ev);
    }

    [RelayCommand]
    private async Task AddBusinessCardAsync()
    {
        // Card files are stored per customer Id, so an unsaved contact is turned away with a
        // notice.
        if (CustomerId == 0)
        {
            await _dialogService.InfoAsync("先に顧客を保存してください。", "確認");
            return;
        }

        var filters = new[] { new FileFilter("対応ファイル", "pdf", "jpg", "jpeg", "png") };
        // The picker accepts several files and opens in the folder the scan folder resolver
        // returns; cancelling returns an empty list.
        var filePaths = await _filePicker.OpenFilesAsync("名刺ファイルを選択", filters, _scanFolderResolver.GetScanFolder());
        if (filePaths.Count == 0) return;

        IsBusy = true;
        try
        {
            // 選択したファイルを保存先にコピーして名刺として登録（OCR 判定はしない）
            foreach (var selectedPath in filePaths)
            {
                // Each file is copied into the card store before its row is created, and the row
                // keeps the copied path.
                var destPath = CopyBusinessCardFile(selectedPath, CustomerId);
                // The four null arguments register the card without any extracted text.
                var card = await _customerService.AddBusinessCardAsync(CustomerId, destPath, null, null, null, null);
                // Inserting at index 0 keeps the list newest-first like LoadAsync.
                BusinessCards.Insert(0, new BusinessCardVm
                {
                    Id = card.Id,
                    ImagePath = destPath,
                    ScannedAt = card.ScannedAt
                });
            }
        }
        catch (Exception ex)
        {
            // A failure stops the loop; cards added before it stay in the list and the database.
            await _dialogService.ErrorAsync($"名刺の追加に失敗しました。\n{ex.Message}", "エラー");
        }
        finally { IsBusy = false; }
    }

    [RelayCommand]
    private async Task OpenBusinessCardAsync(BusinessCardVm card)
    {
        // A null card and a missing file both end in the same warning.
        var path = card == null ? null : _businessCardImageStore.ResolvePath(card.ImagePath);
        if (path == null || !File.Exists(path))
        {
            await _dialogService.WarnAsync("ファイルが見つかりません。", "エラー");
            return;
        }

        Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
    }

    [RelayCommand]
    private async Task DeleteBusinessCardAsync(BusinessCardVm card)
    {
        if (card == null) return;
        var confirm = await _dialogService.ConfirmAsync(
            $"「{card.FileName}」を削除しますか？",
            "名刺削除の確認",
            DialogIcon.Warning);
        if (!confirm) return;

        try
        {
            // The database row goes first; if that fails, the file and the list entry are left
            // untouched.
            await _customerService.DeleteBusinessCardAsync(card.Id);
        }
        catch (Exception ex)
        {
            await _dialogService.ErrorAsync($"名刺の削除に失敗しました。\n{ex.Message}", "エラー");
            return;
        }

        var path = _businessCardImageStore.ResolvePath(card.ImagePath);
        if (File.Exists(path))
        {
            // Once the row is gone, a file that can't be deleted is left on disk rather than
            // reported.
            try { File.Delete(path); } catch (IOException) { /* 一時的なロック等はレコード削除済みなので放置 */ }
            catch (UnauthorizedAccessException) { /* 同上 */ }
        }

        // Removal from the list happens even when the file delete was skipped or failed.
        BusinessCards.Remove(card);
    }

    /// <summary>
    /// Thin wrapper so both add paths store the file the same way; the null is passed straight to
    /// SaveCropped.
    /// </summary>
    private string CopyBusinessCardFile(string sourcePath, int customerId)
        => _businessCardImageStore.SaveCropped(sourcePath, customerId, null);

    [RelayCommand]
    private void Back()
    {
        // 別ウィンドウで表示中ならウィンドウを閉じる
        if (IsHostedInWindow)
        {
            // false tells the window host the window is closing without the contact having been
            // deleted.
            CloseRequested?.Invoke(false);
            return;
        }

        // A callback from the caller, if one was given, overrides the default return to the list.
        if (_backAction != null)
            _backAction();
        else
            _navigationService.NavigateBackToCustomerList();
    }

    /// <summary>
    /// Raised with true after a delete and false for a plain close, only when IsHostedInWindow is
    /// set.
    /// </summary>
    public event Action<bool>? CloseRequested;
    
    [RelayCommand]
    private async Task DeleteCurrentCustomerAsync()
    {
        // Deleting needs a saved contact and an administrator; non-administrators get a notice
        // instead.
        if (CustomerId == 0) return;
        if (!IsAdmin)
        {
            await _dialogService.InfoAsync("お客様の削除は管理者のみ行えます。", "権限がありません");
            return;
        }

        // The dialog uses the same trimmed "last first" name as the header, without the
        // placeholder.
        var name = (LastName + " " + FirstName).Trim();
        var confirm = await _dialogService.ConfirmAsync(
            $"「{name}」を削除しますか？\nこの操作は元に戻せません。",
            "顧客削除の確認",
            DialogIcon.Warning);
        if (!confirm) return;

        try
        {
            // Navigation happens only after a successful delete; a failure shows the message and
            // leaves the screen open.
            await _customerService.DeleteCustomerAsync(CustomerId);
            // 該当顧客画面が独立ウィンドウ内で開いていた場合はウィンドウを閉じる（メイン側へのナビゲーションは行わない）
            if (IsHostedInWindow)
            {
                // true tells the host the contact was deleted.
                CloseRequested?.Invoke(true);
                return;
            }

            // After a delete the screen always returns to the customer list, never to _backAction.
            _navigationService.NavigateBackToCustomerList();
        }
        catch (Exception ex)
        {
            // Errors from the delete call are all shown in one error dialog.
            await _dialogService.ErrorAsync($"削除に失敗しました。\n\n{ex.Message}", "エラー");
        }
    }
}
