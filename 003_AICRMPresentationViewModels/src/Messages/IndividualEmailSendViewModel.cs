/*
 * Drives the screen that emails customers one by one. Every filter property feeds one
 * CustomerSearchQuery built in SearchRecipientsAsync, and its results replace FilteredRecipients
 * as checkable rows. The checked rows, subject, body, attachments and chosen event then go to
 * SendBulkIndividualAsync, and the returned history becomes the result dialog. The shared
 * _suppressAutoSearch flag lets most filter handlers search on change, yet keeps batched changes
 * (initialization, the region→prefecture→city cascade, group tag selection, reset) down to one
 * explicit search. IsBusy works both as the spinner state and as the guard against overlapping
 * searches, and InitializeAsync must run first to fill the option lists and subscribe the tag
 * handlers.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using AI_CRM.Core.Domain;
using AI_CRM.Core.Domain.Entities;
using AI_CRM.Core.Domain.Enums;
using AI_CRM.Core.Domain.Queries;
using AI_CRM.Core.Interfaces;
using AI_CRM.Core.Services;
using AI_CRM.Presentation.Abstractions;
using AI_CRM.Presentation.Common;
using AI_CRM.Presentation.ViewModels.Base;
using AI_CRM.Presentation.ViewModels.Customers;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;

namespace AI_CRM.Presentation.ViewModels.Messages
{
    public partial class IndividualEmailSendViewModel : ViewModelBase
    {
        /// <summary>
        /// Send shows the long warning prompt when the checked count is at or above this value, so
        /// 99 recipients get the short confirmation and 100 get the warning.
        /// </summary>
        internal const int BulkSendWarningThreshold = 100;

        private readonly ICustomerRepository _customerRepository;
        private readonly IMessageTemplateService _messageTemplateService;
        private readonly IEmailSendService _emailSendService;
        private readonly IAttachmentService _attachmentService;
        private readonly PlaceholderResolverService _placeholderResolver;
        private readonly IEventRepository _eventRepository;
        private readonly ITagRepository _tagRepository;
        private readonly INavigationService _navigationService;
        private readonly ISecureSettingsService _secureSettings;
        private readonly IDialogService _dialogService;
        private readonly IFilePickerService _filePicker;
        private readonly IServiceProvider _serviceProvider;
        private readonly IChildWindowService _childWindowService;

        /// <summary>
        /// Shared by all debounced calls; each new call cancels the previous token, so only the
        /// last change inside the delay window reaches a search.
        /// </summary>
        private CancellationTokenSource? _debounceTokenSource;
        /// <summary>
        /// While true, the filter and tag change handlers return without searching; code that sets
        /// it always clears it in a finally block and then searches once itself.
        /// </summary>
        private bool _suppressAutoSearch;

        [ObservableProperty]
        private string? _segmentFilter;

        /// <summary>
        /// Segment changes search at once, with no debounce, unlike the keyword and rank text
        /// fields.
        /// </summary>
        partial void OnSegmentFilterChanged(string? value)
        {
            if (_suppressAutoSearch)
            {
                return;
            }

            // Fire-and-forget; if a search is already running, the IsBusy guard in
            // SearchRecipientsAsync drops this request rather than queuing it.
            _ = SearchRecipientsAsync();
        }

        public string SendButtonLabel
        {
            get
            {
                // Counted on every read; RefreshSendState raises the change notification, so the
                // label follows checkbox clicks, e.g. 3 checked rows give "3名に送信" and none gives
                // the plain label.
                var count = FilteredRecipients.Count(r => r.IsChecked);
                return count > 0 ? $"{count}名に送信" : "送信";
            }
        }

        /// <summary>
        /// Reports false while busy so the empty-result message does not show mid-search; being
        /// computed, it is raised by hand in SearchRecipientsAsync and OnFilteredRecipientsChanged.
        /// </summary>
        public bool IsSearchResultEmpty => !IsBusy && FilteredRecipients.Count == 0;

        public bool IsEditMode => !IsPreviewMode;

        // ===== タグフィルター =====
        [ObservableProperty]
        private ObservableCollection<TagFilterItemVm> _availableTags = new();

        /// <summary>カテゴリ別にグループ化したタグ。</summary>
        [ObservableProperty]
        private ObservableCollection<TagFilterGroupVm> _tagGroups = new();

        [ObservableProperty]
        private string _tagSearchKeyword = string.Empty;

        partial void OnTagSearchKeywordChanged(string value)
        {
            // An empty or blank keyword makes every tag visible and collapses all groups;
            // otherwise a tag stays visible when its name contains the trimmed keyword, ignoring
            // case.
            var keyword = (value ?? string.Empty).Trim();
            var isEmpty = keyword.Length == 0;
            foreach (var tag in AvailableTags)
            {
                tag.IsVisible = isEmpty || tag.Name.Contains(keyword, StringComparison.OrdinalIgnoreCase);
            }
            foreach (var group in TagGroups)
            {
                // Called after every tag's IsVisible is set and before VisibleCount is read, so
                // the expansion choice uses the new filter; only groups with at least one match
                // open.
                group.RefreshVisibility();
                group.IsExpanded = !isEmpty && group.VisibleCount > 0;
            }
        }

        [ObservableProperty]
        private string _recipientSearchKeyword = string.Empty;

        partial void OnRecipientSearchKeywordChanged(string value)
        {
            if (_suppressAutoSearch)
            {
                return;
            }

            // Typing waits 300 ms: three keystrokes 100 ms apart cancel the first two delays and
            // search once, 300 ms after the last.
            _ = DebounceSearchAsync(300);
        }

        [ObservableProperty]
        private string _rankFilter = string.Empty;

        partial void OnRankFilterChanged(string value)
        {
            if (_suppressAutoSearch)
            {
                return;
            }

            // Rank edits use a longer 400 ms debounce than the keyword field.
            _ = DebounceSearchAsync(400);
        }

        // ===== イベント参加状況フィルター =====
        [ObservableProperty]
        private ObservableCollection<EventFilterOption> _eventFilterOptions = new();

        [ObservableProperty]
        private EventFilterOption? _selectedEventFilter;

        partial void OnSelectedEventFilterChanged(EventFilterOption? value)
        {
            if (_suppressAutoSearch)
            {
                return;
            }

            // Choosing an event searches at once; the "(すべて)" option carries a null EventId, so no
            // event constraint is sent.
            _ = SearchRecipientsAsync();
        }

        // ===== 顧客マスターのタグ1（顧客セグメント）プルダウン =====
        /// <summary>設定に保存された顧客セグメントの一覧。</summary>
        [ObservableProperty]
        private ObservableCollection<string> _segmentOptions = new();

        // ===== 顧客マスターの地域・都道府県・市区町村プルダウン =====
        [ObservableProperty]
        private ObservableCollection<string> _regionOptions = new();

        [ObservableProperty]
        private string? _regionFilter;

        partial void OnRegionFilterChanged(string? value)
        {
            if (_suppressAutoSearch)
            {
                return;
            }

            // The flag keeps the prefecture and city handlers below from searching and from
            // cascading again, so one region change yields a single search at the end.
            _suppressAutoSearch = true;
            try
            {
                RebuildPrefectureOptions();
                PrefectureFilter = null;
                // Runs after PrefectureFilter is cleared, so the city list is built from the new
                // region rather than from the old prefecture.
                RebuildCityOptions();
                CityFilter = null;
            }
            finally
            {
                _suppressAutoSearch = false;
            }
            _ = SearchRecipientsAsync();
        }

        [ObservableProperty]
        private string? _prefectureFilter;

        partial void OnPrefectureFilterChanged(string? value)
        {
            if (_suppressAutoSearch)
            {
                return;
            }

            _suppressAutoSearch = true;
            try
            {
                // A prefecture choice narrows the city list to that prefecture and clears the
                // city, which may no longer belong to it.
                RebuildCityOptions();
                CityFilter = null;
            }
            finally
            {
                _suppressAutoSearch = false;
            }
            _ = SearchRecipientsAsync();
        }

        [ObservableProperty]
        private string? _cityFilter;

        partial void OnCityFilterChanged(string? value)
        {
            if (_suppressAutoSearch)
            {
                return;
            }

            _ = SearchRecipientsAsync();
        }

        [ObservableProperty]
        private ObservableCollection<string> _prefectureOptions = new();

        [ObservableProperty]
        private ObservableCollection<string> _cityOptions = new();

        /// <summary>
        /// Distinct prefecture/city pairs loaded once in LoadLocationDataAsync; RebuildCityOptions
        /// filters this list instead of querying again.
        /// </summary>
        private List<CustomerLocation> _allLocations = new();

        // ===== 送信先一覧 =====
        [ObservableProperty]
        private ObservableCollection<RecipientCheckItemVm> _filteredRecipients = new();

        partial void OnFilteredRecipientsChanged(ObservableCollection<RecipientCheckItemVm> value)
        {
            // Each search replaces the whole collection, so this runs once per search and
            // refreshes the summary, button label, CanSend and empty state together.
            RefreshSendState();
            OnPropertyChanged(nameof(IsSearchResultEmpty));
        }

        [ObservableProperty]
        private string _recipientSummary = string.Empty;

        // ===== テンプレート・件名・本文 =====
        [ObservableProperty]
        private ObservableCollection<MessageTemplateItemVm> _templates = new();

        [ObservableProperty]
        private MessageTemplateItemVm? _selectedTemplate;

        partial void OnSelectedTemplateChanged(MessageTemplateItemVm? value)
        {
            // A null selection, as set by ResetForm, leaves subject and body untouched, so
            // ResetForm clears them itself.
            if (value == null)
            {
                return;
            }

            // The subject comes synchronously from the list item, while body, IsHtml and
            // attachments arrive later from LoadTemplateBodyAsync.
            Subject = value.Subject;
            _ = LoadTemplateBodyAsync(value.Id);
        }

        [ObservableProperty]
        private string _subject = string.Empty;

        /// <summary>
        /// CanSend needs a non-blank subject, so the Send button is re-evaluated on every edit;
        /// OnBodyChanged does the same for the body.
        /// </summary>
        partial void OnSubjectChanged(string value) => SendCommand.NotifyCanExecuteChanged();

        [ObservableProperty]
        private string _body = string.Empty;

        partial void OnBodyChanged(string value) => SendCommand.NotifyCanExecuteChanged();

        [ObservableProperty]
        private bool _isHtml;

        [ObservableProperty]
        private bool _isPreviewMode;

        /// <summary>
        /// IsEditMode is computed from this value, so its change is raised here.
        /// </summary>
        partial void OnIsPreviewModeChanged(bool value) => OnPropertyChanged(nameof(IsEditMode));

        [ObservableProperty]
        private string _previewSubject = string.Empty;

        [ObservableProperty]
        private string _previewBody = string.Empty;

        [ObservableProperty]
        private string _statusMessage = string.Empty;

        [ObservableProperty]
        private ObservableCollection<AttachmentItemVm> _attachments = new();

        public IndividualEmailSendViewModel(
            ICustomerRepository customerRepository,
            IMessageTemplateService messageTemplateService,
            IEmailSendService emailSendService,
            IAttachmentService attachmentService,
            PlaceholderResolverService placeholderResolver,
            IEventRepository eventRepository,
            ITagRepository tagRepository,
            INavigationService navigationService,
            ISecureSettingsService secureSettings,
            IDialogService dialogService,
            IFilePickerService filePicker,
            IServiceProvider serviceProvider,
            IChildWindowService childWindowService)
        {
            // The constructor only stores dependencies; nothing loads until InitializeAsync is
            // awaited.
            _customerRepository = customerRepository;
            _messageTemplateService = messageTemplateService;
            _emailSendService = emailSendService;
            _attachmentService = attachmentService;
            _placeholderResolver = placeholderResolver;
            _eventRepository = eventRepository;
            _tagRepository = tagRepository;
            _navigationService = navigationService;
            _secureSettings = secureSettings;
            _dialogService = dialogService;
            _filePicker = filePicker;
            _serviceProvider = serviceProvider;
            _childWindowService = childWindowService;
        }

        public async Task InitializeAsync()
        {
            // Raised so the default selections made while loading do not each start a search; the
            // single search runs after the finally block.
            _suppressAutoSearch = true;
            try
            {
                LoadSegmentOptions();
                LoadRegionOptions();
                // Awaited before the rest because RebuildCityOptions reads _allLocations;
                // templates, events and tags then load concurrently.
                await LoadLocationDataAsync();
                await Task.WhenAll(LoadTemplatesAsync(), LoadEventOptionsAsync(), LoadTagsAsync());
            }
            finally
            {
                _suppressAutoSearch = false;
            }

            await SearchRecipientsAsync();
        }

        private void LoadSegmentOptions()
        {
            // The setting holds a JSON array of strings, e.g. ["A","B"]; a missing or empty value,
            // or a JSON null, gives an empty option list.
            var json = _secureSettings.Get("segment_list");
            var segments = string.IsNullOrEmpty(json)
                ? new List<string>()
                : JsonSerializer.Deserialize<List<string>>(json) ?? new List<string>();
            SegmentOptions = new ObservableCollection<string>(segments);
        }

        private void LoadRegionOptions()
        {
            RegionOptions = new ObservableCollection<string>(JapanGeography.Regions);
        }

        private async Task LoadLocationDataAsync()
        {
            var locations = await _customerRepository.GetDistinctLocationsAsync();
            _allLocations = locations.ToList();
            RebuildPrefectureOptions();
            RebuildCityOptions();
        }

        private string[] SelectedAreas()
        {
            // RegionFilter may hold several names joined by commas; "A, ,A,B" splits, trims and
            // drops empties to give ["A","B"], and empty input gives an empty array.
            return (RegionFilter ?? string.Empty)
                .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Distinct()
                .ToArray();
        }

        private void RebuildPrefectureOptions()
        {
            var areas = SelectedAreas();
            // With areas chosen, the options are the union of each area's prefectures, in area
            // order, without duplicates; with none, every prefecture is offered.
            var options = areas.Length > 0
                ? areas.SelectMany(JapanGeography.PrefecturesOf).Distinct()
                : JapanGeography.Prefectures;
            PrefectureOptions = new ObservableCollection<string>(options);
        }

        private void RebuildCityOptions()
        {
            var areas = SelectedAreas();
            // Entries without a city are skipped. A chosen prefecture keeps only its own cities;
            // otherwise cities whose prefecture maps to a selected region are kept, or all when no
            // region is set. The result is deduplicated and sorted.
            var options = _allLocations
                .Where(l =>
                    !string.IsNullOrEmpty(l.City)
                    && (string.IsNullOrEmpty(PrefectureFilter)
                        ? (areas.Length == 0 || areas.Contains(JapanGeography.RegionOf(l.Prefecture)))
                        : l.Prefecture == PrefectureFilter))
                .Select(l => l.City)
                .Distinct()
                .OrderBy(x => x);
            CityOptions = new ObservableCollection<string>(options);
        }

        private async Task LoadTemplatesAsync()
        {
            var all = await _messageTemplateService.GetAllTemplatesAsync();
            // Only templates of type IndividualMail are offered on this screen.
            Templates = new ObservableCollection<MessageTemplateItemVm>(
                all.Where(t => t.TemplateType == TemplateType.IndividualMail).Select(MessageTemplateItemVm.FromEntity));
        }

        private async Task LoadEventOptionsAsync()
        {
            var events = await _eventRepository.GetAllAsync();

            // The first entry has a null EventId and stands for no event filter; it is selected by
            // default below.
            var options = new ObservableCollection<EventFilterOption>
            {
                new EventFilterOption(null, "(すべて)")
            };
            // Newest events come first, each labelled with its name and date as yyyy/MM/dd.
            foreach (var evt in events.OrderByDescending(e => e.EventDate))
            {
                options.Add(new EventFilterOption(evt.Id, $"{evt.Name} ({evt.EventDate:yyyy/MM/dd})"));
            }

            EventFilterOptions = options;

            // 「(すべて)」を既定にし、既定選択に起因する SelectedEventFilter の自動検索が重複しないよう抑止する。
            _suppressAutoSearch = true;
            try
            {
                SelectedEventFilter = options[0];
            }
            finally
            {
                _suppressAutoSearch = false;
            }
        }

        private async Task LoadTagsAsync()
        {
            // Old tag objects are detached before the list is replaced, so they no longer start
            // searches when changed.
            UnsubscribeTagEvents();

            var tags = await _tagRepository.GetAllAsync();
            var items = tags.OrderBy(t => t.Name)
                .Select(t => new TagFilterItemVm { Id = t.Id, Name = t.Name, Category = t.Category })
                .ToList();

            foreach (var item in items)
            {
                // Every new tag gets the handler, so clicking any tag checkbox triggers a search
                // through OnTagIsSelectedChanged.
                item.PropertyChanged += OnTagIsSelectedChanged;
            }

            AvailableTags = new ObservableCollection<TagFilterItemVm>(items);

            RebuildTagGroups();
        }

        /// <summary>選択可能タグをカテゴリ別に束ね直し、各グループにカテゴリ色を付ける。
        /// 表示順は <see cref="TagCategoryPalette.Ordered"/>。</summary>
        private void RebuildTagGroups()
        {
            var groups = new ObservableCollection<TagFilterGroupVm>();
            foreach (var (category, label, colorHex) in TagCategoryPalette.Ordered)
            {
                // Tags whose category is absent from TagCategoryPalette.Ordered appear in no group
                // but stay in AvailableTags, where their selection still filters searches.
                var groupItems = AvailableTags.Where(t => t.Category == category).ToList();
                // Categories with no tags get no group, so the UI shows no empty headers.
                if (groupItems.Count == 0)
                {
                    continue;
                }

                groups.Add(new TagFilterGroupVm(label, colorHex, groupItems)
                {
                    IsExpanded = false,
                });
            }

            TagGroups = groups;
        }

        [RelayCommand]
        private void SelectGroup(TagFilterGroupVm? group)
        {
            // Command parameter is the group from the view; a null parameter is ignored in
            // SetGroupSelection.
            SetGroupSelection(group, true);
        }

        [RelayCommand]
        private void DeselectGroup(TagFilterGroupVm? group)
        {
            SetGroupSelection(group, false);
        }

        // タグごとの変更で検索が走らないよう _suppressAutoSearch で抑止し、最後に1回だけ検索する。
        private void SetGroupSelection(TagFilterGroupVm? group, bool selected)
        {
            if (group == null)
            {
                return;
            }

            _suppressAutoSearch = true;
            try
            {
                // Only tags visible under the current tag keyword change, e.g. a group of 5 tags
                // with 3 hidden has 2 selected; hidden tags keep their state.
                foreach (var tag in group.Tags.Where(t => t.IsVisible))
                {
                    tag.IsSelected = selected;
                }
            }
            finally
            {
                _suppressAutoSearch = false;
            }

            _ = SearchRecipientsAsync();
        }

        private void OnTagIsSelectedChanged(object? sender, PropertyChangedEventArgs e)
        {
            // The handler is attached to each tag for all properties; only IsSelected changes
            // matter here, so visibility updates from the keyword filter do not search.
            if (e.PropertyName != nameof(TagFilterItemVm.IsSelected))
            {
                return;
            }

            if (_suppressAutoSearch)
            {
                return;
            }

            _ = SearchRecipientsAsync();
        }

        private void UnsubscribeTagEvents()
        {
            foreach (var item in AvailableTags)
            {
                item.PropertyChanged -= OnTagIsSelectedChanged;
            }
        }

        private async Task DebounceSearchAsync(int delayMs)
        {
            // Cancelling the previous source makes its pending Task.Delay throw
            // TaskCanceledException, which the catch below swallows, so only the newest call goes
            // on.
            _debounceTokenSource?.Cancel();
            _debounceTokenSource = new CancellationTokenSource();

            try
            {
                await Task.Delay(delayMs, _debounceTokenSource.Token);
                await SearchRecipientsAsync();
            }
            catch (TaskCanceledException) { }
        }

        [RelayCommand]
        private Task SearchRecipients() => SearchRecipientsAsync();

        private async Task SearchRecipientsAsync(bool preserveCheckState = false)
        {
            // Overlapping searches are dropped, not queued, so a filter changed during a running
            // search is not applied until the next search.
            if (IsBusy)
            {
                return;
            }

            IsBusy = true;
            OnPropertyChanged(nameof(IsSearchResultEmpty));
            try
            {
                // With preserveCheckState, the unchecked IDs are remembered, not the checked ones:
                // if rows 1, 2, 3 had 2 unchecked and the new result is 2, 3, 4, then 3 and 4
                // start checked and 2 stays unchecked.
                var uncheckedIds = preserveCheckState
                    ? FilteredRecipients.Where(r => !r.IsChecked).Select(r => r.Id).ToHashSet()
                    : null;

                // Selected tags hidden by the tag keyword still count, so the filter matches what
                // the user selected, not what is on screen.
                var selectedTagIds = AvailableTags
                    .Where(t => t.IsSelected)
                    .Select(t => t.Id)
                    .ToList();

                // Blank text filters become null, so they are not sent as constraints; the query
                // also asks for customers not opted out who have an email address, with a page
                // size of 500.
                var query = new CustomerSearchQuery
                {
                    Keyword = string.IsNullOrWhiteSpace(RecipientSearchKeyword) ? null : RecipientSearchKeyword,
                    Segment = SegmentFilter,
                    RegionArea = string.IsNullOrWhiteSpace(RegionFilter) ? null : RegionFilter,
                    Prefecture = string.IsNullOrWhiteSpace(PrefectureFilter) ? null : PrefectureFilter,
                    City = string.IsNullOrWhiteSpace(CityFilter) ? null : CityFilter,
                    Rank = string.IsNullOrWhiteSpace(RankFilter) ? null : RankFilter,
                    EventId = SelectedEventFilter?.EventId,
                    TagIds = selectedTagIds,
                    IsOptedOut = false,
                    HasEmail = true,
                    PageSize = 500 // 個別送信は送信先を漏れなく確認する必要があるため大きめに取る
                };

                var results = await _customerRepository.SearchAsync(query);
                var items = new ObservableCollection<RecipientCheckItemVm>();
                foreach (var c in results)
                {
                    // PrimaryEmail is the first stored address, or empty when the customer has
                    // none.
                    var item = new RecipientCheckItemVm
                    {
                        Id = c.Id,
                        LastName = c.LastName,
                        FullName = c.Name,
                        Company = c.Company,
                        PrimaryEmail = c.EmailAddresses.FirstOrDefault()?.Value ?? string.Empty,
                        IsChecked = uncheckedIds == null || !uncheckedIds.Contains(c.Id)
                    };
                    // Each row refreshes the summary, label and CanSend when any of its properties
                    // change, which covers single checkbox clicks.
                    item.PropertyChanged += (_, _) => RefreshSendState();
                    items.Add(item);
                }

                // Assigning the new collection runs OnFilteredRecipientsChanged, which refreshes
                // the send state for the new rows.
                FilteredRecipients = items;
                UpdateRecipientSummary();
            }
            finally
            {
                // Runs even when the search throws, so the screen never stays busy and the empty
                // state and the Send button are raised again.
                IsBusy = false;
                OnPropertyChanged(nameof(IsSearchResultEmpty));
                SendCommand.NotifyCanExecuteChanged();
            }
        }

        [RelayCommand]
        private async Task OpenRecipientDetail(RecipientCheckItemVm? item)
        {
            // Ignored while busy so the detail window cannot open during a search or send.
            if (item == null || IsBusy)
            {
                return;
            }

            try
            {
                // A fresh detail view model comes from the container each time; IsHostedInWindow
                // is set before LoadAsync, and the dialog is awaited until it closes.
                var detailVm = _serviceProvider.GetRequiredService<CustomerDetailViewModel>();
                detailVm.IsHostedInWindow = true;
                await detailVm.LoadAsync(item.Id);
                await _childWindowService.ShowDialogAsync(detailVm);
            }
            catch (InvalidOperationException ex)
            {
                // Only InvalidOperationException is shown as an error dialog; the early return
                // skips the refresh below.
                await _dialogService.ErrorAsync("顧客詳細の表示に失敗しました。\n\n" + ex.Message, "エラー");
                return;
            }

            // The customer may have been edited, so the list is searched again while keeping
            // unchecked rows unchecked.
            await SearchRecipientsAsync(preserveCheckState: true);
        }

        [RelayCommand]
        private void SelectAll()
        {
            foreach (var r in FilteredRecipients)
            {
                r.IsChecked = true;
            }
            // Each row's handler already refreshes on every change; this final call also covers an
            // empty list.
            RefreshSendState();
        }

        [RelayCommand]
        private void DeselectAll()
        {
            foreach (var r in FilteredRecipients)
            {
                r.IsChecked = false;
            }
            RefreshSendState();
        }

        private void RefreshSendState()
        {
            UpdateRecipientSummary();
            OnPropertyChanged(nameof(SendButtonLabel));
            SendCommand.NotifyCanExecuteChanged();
        }

        private void UpdateRecipientSummary()
        {
            var total = FilteredRecipients.Count;
            var selected = FilteredRecipients.Count(r => r.IsChecked);
            // With 12 rows and 5 checked the summary reads "12名中 5名を選択中"; with no rows it is
            // empty.
            RecipientSummary = total == 0 ? string.Empty : $"{total}名中 {selected}名を選択中";
        }

        private async Task LoadTemplateBodyAsync(int templateId)
        {
            var template = await _messageTemplateService.GetTemplateByIdAsync(templateId);
            // An ID that no longer resolves leaves body, format and attachments as they were.
            if (template == null)
            {
                return;
            }

            Body = template.Body;
            IsHtml = template.IsHtml;
            // Attachments are replaced with the template's own files, so files added by hand
            // before choosing a template are dropped.
            Attachments = new ObservableCollection<AttachmentItemVm>(
                template.Attachments.Select(a => new AttachmentItemVm
                {
                    Id = a.Id,
                    FileName = a.FileName,
                    FilePath = a.FilePath,
                    FileSizeBytes = a.FileSizeBytes
                }));
            // Leaves preview so the editor shows the newly loaded body rather than a stale
            // preview.
            IsPreviewMode = false;
        }

        [RelayCommand]
        private async Task AddAttachment()
        {
            var filePaths = await _filePicker.OpenFilesAsync("添付ファイルを選択");
            // Each picked file is checked on its own; a failing file shows a warning and the rest
            // are still added.
            foreach (var filePath in filePaths)
            {
                try
                {
                    var fileInfo = new FileInfo(filePath);
                    // The size check is left to the attachment service; an
                    // InvalidOperationException from it is caught below and reported with the file
                    // name.
                    _attachmentService.ValidateAttachmentSize(fileInfo.Length);
                    // Files added here carry no Id, unlike those copied from a template.
                    Attachments.Add(new AttachmentItemVm
                    {
                        FileName = Path.GetFileName(filePath),
                        FilePath = filePath,
                        FileSizeBytes = fileInfo.Length
                    });
                }
                catch (InvalidOperationException ex)
                {
                    await _dialogService.WarnAsync(Path.GetFileName(filePath) + ": " + ex.Message, "添付ファイルエラー");
                }
            }
        }

        [RelayCommand]
        private void RemoveAttachment(AttachmentItemVm? item)
        {
            if (item == null)
            {
                return;
            }

            Attachments.Remove(item);
        }

        [RelayCommand]
        private async Task TogglePreview()
        {
            if (!IsPreviewMode)
            {
                // The preview uses the first checked row in list order, so the sample customer
                // changes when checks or sort order change.
                var firstChecked = FilteredRecipients.FirstOrDefault(r => r.IsChecked);
                if (firstChecked == null)
                {
                    StatusMessage = "プレビューには送信対象を1名以上チェックしてください。";
                    return;
                }

                // Loads the full customer record, since the row holds only display fields; a
                // customer no longer found leaves edit mode on without any message.
                var customer = await _customerRepository.GetByIdAsync(firstChecked.Id);
                if (customer == null)
                {
                    return;
                }

                // The event chosen in the filter also supplies event placeholders; with "(すべて)" no
                // event is passed.
                var evt = SelectedEventFilter?.EventId is int eventId
                    ? await _eventRepository.GetByIdAsync(eventId)
                    : null;

                PreviewSubject = _placeholderResolver.Resolve(Subject, customer, evt);
                // The footer from the current settings is added to the body only; the subject gets
                // placeholders but no footer, and Send passes the Body without it.
                var effectiveBody = EmailFooterComposer.Append(
                    Body, IsHtml, EmailFooterSettings.Load(_secureSettings));
                PreviewBody = _placeholderResolver.Resolve(effectiveBody, customer, evt);
                IsPreviewMode = true;

                var checkedCount = FilteredRecipients.Count(r => r.IsChecked);
                // The note appears only when more than one row is checked, to say the preview
                // shows one recipient's data.
                StatusMessage = checkedCount > 1
                    ? $"※ {firstChecked.FullName} 様のデータでプレビュー表示中（送信時は各受信者の情報に差し替えられます）"
                    : string.Empty;
            }
            else
            {
                IsPreviewMode = false;
                StatusMessage = string.Empty;
            }
        }

        /// <summary>
        /// CanSend also requires non-blank subject and body and no busy state; the handlers above
        /// call NotifyCanExecuteChanged when any of these change.
        /// </summary>
        [RelayCommand(CanExecute = nameof(CanSend))]
        private async Task Send()
        {
            var recipients = FilteredRecipients.Where(r => r.IsChecked).ToList();
            if (recipients.Count == 0)
            {
                return;
            }

            // The count is taken again here, at or above BulkSendWarningThreshold, deciding
            // between the long warning and the short question.
            var confirmMessage = recipients.Count >= BulkSendWarningThreshold
                ? $"{recipients.Count}名にメールを送信します。\n\n"
                  + "⚠️ 一度に多くの宛先へ送ると、迷惑メールと判定されやすくなります。\n"
                  + "・初めてお送りする相手が多い場合は、数日に分けての送信をお勧めします\n"
                  + "・1日の送信上限（既定500通）を超えた分は、翌日以降に自動で持ち越されます\n"
                  + "・多数への送信には、設定画面の「Amazon SES（中継サーバー）」のご利用をお勧めします\n\n"
                  + "送信を開始しますか？"
                : $"{recipients.Count}名にメールを送信します。よろしいですか？";

            if (!await _dialogService.ConfirmAsync(confirmMessage, "メール送信の確認", DialogIcon.Question))
            {
                return;
            }

            // Set only after the user confirms, so cancelling the dialog never disables the
            // screen.
            IsBusy = true;
            SendCommand.NotifyCanExecuteChanged();

            var attachmentPaths = Attachments.Select(a => a.FilePath).ToList();
            MessageTemplate? sourceTemplate = null;
            if (SelectedTemplate != null)
            {
                // The template is fetched again by Id to pass the full entity as the source; with
                // no template selected, null is passed.
                sourceTemplate = await _messageTemplateService.GetTemplateByIdAsync(SelectedTemplate.Id);
            }

            var eventContext = SelectedEventFilter?.EventId is int eventId
                ? await _eventRepository.GetByIdAsync(eventId)
                : null;

            var resetForm = false;
            try
            {
                // Customers are loaded one by one with a progress count; IDs that no longer
                // resolve are skipped, so fewer customers than checked rows may be sent.
                var customers = new List<Customer>();
                for (int i = 0; i < recipients.Count; i++)
                {
                    StatusMessage = $"準備中... {i + 1} / {recipients.Count}";
                    var c = await _customerRepository.GetByIdAsync(recipients[i].Id);
                    if (c != null)
                    {
                        customers.Add(c);
                    }
                }

                // Progress<T> posts back through the context captured here, so StatusMessage is
                // updated from the sending work without extra marshalling.
                var progress = new Progress<(int Current, int Total, string Name)>(p =>
                    StatusMessage = $"送信中... {p.Current} / {p.Total}（{p.Name}）");

                // Subject and body go out as typed, placeholders and all; the returned history
                // gives success, failure and total counts and per-recipient details.
                var history = await _emailSendService.SendBulkIndividualAsync(
                    customers, Subject, Body, IsHtml, attachmentPaths,
                    sourceTemplate, eventContext, progress);

                var resultMessage = BuildResultMessage(history);
                // Any failure shows the result as a warning rather than information.
                if (history.FailureCount == 0)
                {
                    await _dialogService.InfoAsync(resultMessage, "送信結果");
                }
                else
                {
                    await _dialogService.WarnAsync(resultMessage, "送信結果");
                }

                // The form resets only if at least one mail succeeded, so a total failure keeps
                // recipients and text for a retry. It resets after the finally block clears
                // IsBusy, so the search it starts is not dropped by the busy guard.
                resetForm = history.SuccessCount > 0;
            }
            finally
            {
                // Clears the busy state, status and button state even if sending throws.
                IsBusy = false;
                StatusMessage = string.Empty;
                SendCommand.NotifyCanExecuteChanged();
            }

            if (resetForm)
            {
                ResetForm();
            }
        }

        internal static string BuildResultMessage(MessageSendHistory history)
        {
            // The headline, then failure reasons, then deferred mail, with blank lines between
            // sections, joined with newlines.
            var lines = new List<string>();

            if (history.FailureCount == 0)
            {
                lines.Add($"{history.SuccessCount}名へのメール送信が完了しました。");
            }
            else
            {
                lines.Add($"{history.SuccessCount}名に送信成功、{history.FailureCount}名に送信失敗しました。");
            }

            // 失敗に共通する原因を結果の画面で直接示す。
            var failureReasons = history.Details
                .Where(d => d.Status == DeliveryStatus.Failed && !string.IsNullOrWhiteSpace(d.ErrorMessage))
                .GroupBy(d => d.ErrorMessage!)
                .OrderByDescending(g => g.Count())
                .ToList();
            if (failureReasons.Count > 0)
            {
                lines.Add(string.Empty);
                lines.Add(failureReasons.Count == 1 ? "【失敗の理由】" : "【主な失敗の理由】");
                // At most two reasons are listed. With one distinct reason the text appears bare;
                // with more, each gets a bullet and a count, e.g. "・A（3名）" then "・B（1名）".
                foreach (var group in failureReasons.Take(2))
                {
                    lines.Add(failureReasons.Count == 1 ? group.Key : $"・{group.Key}（{group.Count()}名）");
                }
                lines.Add(string.Empty);
                lines.Add("宛先ごとの結果は「送ったメールの記録」で確認できます。");
            }

            // Mail counted neither as success nor failure was deferred by the daily limit: total
            // 120, success 95, failure 5 gives 20 remaining.
            var remaining = history.TotalCount - history.SuccessCount - history.FailureCount;
            if (remaining > 0)
            {
                lines.Add(string.Empty);
                lines.Add($"残りの{remaining}名は、1日の送信上限に達したため、次回えにしを起動したとき（翌日以降）に自動で送ります。");
            }

            return string.Join("\n", lines);
        }

        /// <summary>
        /// Counts only rows in the current result; checked customers from an earlier search do not
        /// count.
        /// </summary>
        private bool CanSend() =>
            FilteredRecipients.Any(r => r.IsChecked) &&
            !string.IsNullOrWhiteSpace(Subject) &&
            !string.IsNullOrWhiteSpace(Body) &&
            !IsBusy;

        [RelayCommand]
        private void Cancel()
        {
            // Leaves for the customer list without confirming, even with text or attachments
            // entered.
            _navigationService.NavigateBackToCustomerList();
        }

        // 送信成功後はフォームを初期状態に戻して再検索する。
        private void ResetForm()
        {
            // The flag and the detached handlers together keep the many property changes below
            // from each starting a search.
            _suppressAutoSearch = true;
            try
            {
                UnsubscribeTagEvents();
                foreach (var tag in AvailableTags)
                {
                    tag.IsSelected = false;
                    tag.IsVisible = true;
                }
                foreach (var tag in AvailableTags)
                {
                    // The same handler is reattached to the same tag objects, so the tag list is
                    // not rebuilt.
                    tag.PropertyChanged += OnTagIsSelectedChanged;
                }

                // The keyword handler has no suppression check and runs if the keyword changes;
                // the loop below still collapses groups when the keyword was already empty and no
                // change fired.
                TagSearchKeyword = string.Empty;
                foreach (var group in TagGroups)
                {
                    group.RefreshVisibility();
                    group.IsExpanded = false;
                }

                // The old rows are dropped at once, so stale recipients cannot stay checked until
                // the new search finishes.
                FilteredRecipients = new ObservableCollection<RecipientCheckItemVm>();
                RecipientSearchKeyword = string.Empty;
                SegmentFilter = null;
                RegionFilter = null;
                PrefectureFilter = null;
                CityFilter = null;
                RankFilter = string.Empty;
                // The template handler returns on null, so subject and body are cleared explicitly
                // on the next lines.
                SelectedTemplate = null;
                Subject = string.Empty;
                Body = string.Empty;
                IsHtml = false;
                IsPreviewMode = false;
                // The selected event filter and the option lists are not reset here, so the next
                // search still uses the chosen event.
                Attachments = new ObservableCollection<AttachmentItemVm>();
                StatusMessage = string.Empty;
                RecipientSummary = string.Empty;
            }
            finally
            {
                _suppressAutoSearch = false;
            }

            // A single search with every reset filter, run after the flag is cleared.
            _ = SearchRecipientsAsync();
        }

        /// <summary>本文や件名に差し込めるプレースホルダーの一覧。</summary>
        public static IReadOnlyList<string> Placeholders { get; } = new[]
        {
            "{{氏名}}", "{{姓}}", "{{名}}", "{{会社名}}", "{{役職}}",
            "{{メールアドレス}}",
            "{{イベント名}}", "{{開催日}}", "{{開催場所}}",
            "{{自分の名前}}", "{{自分の会社}}"
        };
    }
}
