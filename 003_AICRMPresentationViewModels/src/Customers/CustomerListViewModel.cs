/*
 * Drives the customer list screen: filter, sort and page properties feed one CustomerSearchQuery,
 * and SearchAsync runs the page query and the count together, then rebuilds the row view models.
 * Each filter change goes through a partial change handler. That handler resets to page 1, writes
 * the conditions into the shared CustomerListFilterState and starts a search, unless
 * _suppressSearch is set while many properties are assigned in code. LoadAsync starts fresh,
 * RestoreStateAsync reapplies saved conditions in dependency order, and RefreshFiltersAsync
 * reloads only tag and event options. Row edits, bulk actions, exports, merges and Google or
 * iCloud syncs call services and report through the dialog service.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using AI_CRM.Core.Domain;
using AI_CRM.Core.Domain.Entities;
using AI_CRM.Core.Domain.Enums;
using AI_CRM.Core.Domain.Queries;
using AI_CRM.Core.Services;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Data.Common;
using System.IO;
using AI_CRM.Presentation.Abstractions;

namespace AI_CRM.Presentation.ViewModels.Customers;

public partial class CustomerListViewModel : Base.ViewModelBase
{
    private readonly CustomerService _customerService;
    private readonly IServiceProvider _serviceProvider;
    private readonly Core.Interfaces.IExportService _exportService;
    private readonly Core.Interfaces.IGoogleContactsService _googleContactsService;
    private readonly Core.Interfaces.IAppleContactsService _appleContactsService;
    private readonly Core.Interfaces.ITagRepository _tagRepository;
    private readonly Core.Interfaces.IEventRepository _eventRepository;
    private readonly Core.Interfaces.ISecureSettingsService _secureSettings;
    private readonly Core.Interfaces.ISesProfileService _sesProfileService;
    private readonly Core.Interfaces.IFeatureGate _featureGate;
    private readonly Core.Interfaces.ICurrentUserService _currentUser;
    /// <summary>
    /// Holds the conditions written by SaveFilterState. RestoreStateAsync reads them back to reopen
    /// the list on the same filters, page and sort, and RebuildIndustryDetailFilter reads
    /// IndustryDetailTagId from it to pick the previous detail tag again.
    /// </summary>
    private readonly CustomerListFilterState _filterState;
    private readonly IDialogService _dialogService;
    private readonly IFilePickerService _filePicker;
    private readonly INavigationService _navigationService;
    private readonly IChildWindowService _childWindowService;

    /// <summary>
    /// Source for the pending keyword delay. DebounceSearchAsync cancels it on every new keystroke,
    /// so only the last keystroke leads to a search.
    /// </summary>
    private CancellationTokenSource? _debounceTokenSource;
    /// <summary>
    /// Set while properties are assigned in code so that their change handlers return early. The
    /// caller then runs one search itself instead of one search per property.
    /// </summary>
    private bool _suppressSearch;

    public CustomerListViewModel(
        CustomerService customerService,
        IServiceProvider serviceProvider,
        Core.Interfaces.IExportService exportService,
        Core.Interfaces.IGoogleContactsService googleContactsService,
        Core.Interfaces.IAppleContactsService appleContactsService,
        Core.Interfaces.ITagRepository tagRepository,
        Core.Interfaces.IEventRepository eventRepository,
        Core.Interfaces.ISecureSettingsService secureSettings,
        Core.Interfaces.ISesProfileService sesProfileService,
        Core.Interfaces.IFeatureGate featureGate,
        Core.Interfaces.ICurrentUserService currentUser,
        CustomerListFilterState filterState,
        CustomerListColumnSettings columnSettings,
        IDialogService dialogService,
        IFilePickerService filePicker,
        INavigationService navigationService,
        IChildWindowService childWindowService)
    {
        _customerService = customerService;
        _serviceProvider = serviceProvider;
        _exportService = exportService;
        _googleContactsService = googleContactsService;
        _appleContactsService = appleContactsService;
        _tagRepository = tagRepository;
        _eventRepository = eventRepository;
        _secureSettings = secureSettings;
        _sesProfileService = sesProfileService;
        _featureGate = featureGate;
        _currentUser = currentUser;
        _filterState = filterState;
        ColumnSettings = columnSettings;
        _dialogService = dialogService;
        _filePicker = filePicker;
        _navigationService = navigationService;
        _childWindowService = childWindowService;
    }

    /// <summary>ログインユーザーが管理者かどうか。</summary>
    public bool IsAdmin => _currentUser.IsAdmin;

    /// <summary>「担当のお客様のみ」フィルタを操作できるか（ローカル/既存クラウド=ログイン中ユーザーあり）。</summary>
    public bool CanFilterMine => _currentUser.IsSignedIn;

    /// <summary>Google コンタクト同期が使えるか（Solo プラン以上）。</summary>
    public bool CanUseGoogleSync => _featureGate.IsEnabled(FeatureKey.GoogleContactSync);

    /// <summary>Apple コンタクト同期が使えるか（Solo プラン以上）。</summary>
    public bool CanUseAppleSync => _featureGate.IsEnabled(FeatureKey.AppleContactSync);

    /// <summary>CSV / Excel エクスポートが使えるか（Solo プラン以上）。</summary>
    public bool CanUseExport => _featureGate.IsEnabled(FeatureKey.FullExport);

    // --- Master data for filters ---

    /// <summary>業種選択時に表示する細目タグ（例: IT ▸ SNS / DX）の候補。</summary>
    [ObservableProperty]
    private ObservableCollection<TagFilterOption> _industryDetailOptions = new();

    /// <summary>細目タグの候補があるか（なしのときは細目ドロップダウンを折りたたむ）。</summary>
    public bool HasIndustryDetailOptions => IndustryDetailOptions.Count > 0;

    /// <summary>
    /// Full tag list from the last BuildTagCategoryFilters call. RebuildIndustryDetailFilter reads
    /// it, so changing the industry does not query the repository again.
    /// </summary>
    private List<Tag> _cachedTagList = new();

    /// <summary>タグ一括付与の対象タグ候補一覧（「まとめて操作」グループ用）。</summary>
    [ObservableProperty]
    private ObservableCollection<TagFilterOption> _availableTagsForBulk = new();

    /// <summary>まとめて操作グループで選択中のタグ。null のときタグ付与は行わない。</summary>
    [ObservableProperty]
    private TagFilterOption? _selectedBulkTag;

    // Industry is single-selection: cascades to a detail dropdown for sub-tag filtering.

    // Display order for tag-based filter columns: industry first, person type, hobbies, then general
    private static readonly (TagCategory Category, string Label)[] TagFilterCategoryOrder =
    [
        (TagCategory.Industry,   "業種"),
        (TagCategory.Needs,      "つながりたい人"),
        (TagCategory.Hobby,      "趣味"),
        (TagCategory.General,    "一般"),
    ];

    /// <summary>
    /// Label of the extra industry option whose category is IndustryCategory.Unknown.
    /// IsInIndustryCategory maps that choice to Industry tags that have no industry category.
    /// </summary>
    internal const string UnclassifiedIndustryLabel = "未分類";

    /// <summary>
    /// Event choices with a leading "(すべて)" entry whose EventId is null, so choosing it puts no
    /// event id into the query.
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<EventFilterOption> _eventFilterOptions = new();

    [ObservableProperty]
    private EventFilterOption? _selectedEventFilter;

    // --- Pagination ---

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(TotalPages))]
    [NotifyPropertyChangedFor(nameof(PaginationLabel))]
    [NotifyCanExecuteChangedFor(nameof(PrevPageCommand))]
    [NotifyCanExecuteChangedFor(nameof(NextPageCommand))]
    private int _currentPage = 1;

    /// <summary>
    /// Changing it goes through OnPageSizeChanged, which returns to page 1 and searches again.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(TotalPages))]
    [NotifyPropertyChangedFor(nameof(PaginationLabel))]
    [NotifyCanExecuteChangedFor(nameof(PrevPageCommand))]
    [NotifyCanExecuteChangedFor(nameof(NextPageCommand))]
    private int _pageSize = 100;

    public int[] PageSizeOptions { get; } = [50, 100, 200, 500];

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(TotalPages))]
    [NotifyPropertyChangedFor(nameof(PaginationLabel))]
    [NotifyCanExecuteChangedFor(nameof(PrevPageCommand))]
    [NotifyCanExecuteChangedFor(nameof(NextPageCommand))]
    private int _totalCount;

    /// <summary>
    /// Rounds up, and shows one page when nothing matches. For example, 250 customers at 100 per
    /// page give 3 pages, 200 give 2, and 0 give 1, so the label never reads "1 / 0".
    /// </summary>
    public int TotalPages => TotalCount != 0
        ? (int)Math.Ceiling(TotalCount / (double)PageSize)
        : 1;

    public string PaginationLabel => $"{CurrentPage} / {TotalPages} ページ（全 {TotalCount} 件）";

    // --- Sorting ---

    [ObservableProperty]
    private CustomerSortColumn _sortColumn = CustomerSortColumn.UpdatedAt;

    [ObservableProperty]
    private bool _sortDescending = true;

    /// <summary>
    /// Clicking the current sort column flips its direction; clicking a different column switches
    /// to that column ascending (SortDescending false). For example, from UpdatedAt descending,
    /// clicking UpdatedAt gives ascending. Either way the list returns to page 1, the state is
    /// saved and one search runs.
    /// </summary>
    public void ApplySort(CustomerSortColumn column)
    {
        if (SortColumn == column)
            SortDescending = !SortDescending;
        else
        {
            SortColumn = column;
            SortDescending = false;
        }
        CurrentPage = 1;
        SaveFilterState();
        _ = SearchAsync();
    }

    /// <summary>
    /// CanExecute is re-evaluated whenever CurrentPage, PageSize or TotalCount changes, through the
    /// NotifyCanExecuteChangedFor attributes on those fields, so the buttons disable at the first
    /// and last page.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanPrevPage))]
    private async Task PrevPage()
    {
        CurrentPage--;
        SaveFilterState();
        await SearchAsync();
    }

    [RelayCommand(CanExecute = nameof(CanNextPage))]
    private async Task NextPage()
    {
        CurrentPage++;
        SaveFilterState();
        await SearchAsync();
    }

    private bool CanPrevPage() => CurrentPage > 1;
    /// <summary>
    /// With TotalCount 0, TotalPages is 1, so both page buttons stay disabled on an empty result.
    /// </summary>
    private bool CanNextPage() => CurrentPage < TotalPages;
    [ObservableProperty]
    private ObservableCollection<CustomerListItemVm> _customers = new();

    [ObservableProperty]
    private string _searchKeyword = "";

    [ObservableProperty]
    private ObservableCollection<string> _segmentOptions = new();

    /// <summary>一括編集ダイアログの「属性」選択肢。「（なし）」を先頭に持つ。
    /// N/A は表示上「（なし）」と呼ぶ。</summary>
    [ObservableProperty]
    private ObservableCollection<string> _segmentEditOptions = new();

    [ObservableProperty]
    private ObservableCollection<string> _regionOptions = new();

    /// <summary>地方の選択肢（<see cref="AI_CRM.Core.Domain.JapanGeography.Regions"/>）。
    /// 基データは変わらないためクエリなしで固定値を使う。</summary>
    [ObservableProperty]
    private ObservableCollection<string> _regionAreaOptions = new();

    /// <summary>都道府県の選択肢（地方で連鎖絞り込みされた固定値。DB の自由入力値は使わない）。</summary>
    [ObservableProperty]
    private ObservableCollection<string> _prefectureOptions = new();

    /// <summary>市区町村の選択肢（選択中の都道府県・地方で絞り込み）。</summary>
    [ObservableProperty]
    private ObservableCollection<string> _cityOptions = new();

    /// <summary>RebuildCityOptions が参照する都道府県・市区町村の組み合わせのキャッシュ。
    /// LoadLocationDataAsync で DB から取得し、フィルター変更時は DB を参照しない。</summary>
    private List<CustomerLocation> _allLocations = [];

    [ObservableProperty]
    private string? _regionFilter;

    [ObservableProperty]
    private string? _regionAreaFilter;

    [ObservableProperty]
    private string? _prefectureFilter;

    [ObservableProperty]
    private string? _cityFilter;

    [ObservableProperty]
    private string? _segmentFilter;

    /// <summary>重要度フィルタ。空文字なら指定なし。</summary>
    [ObservableProperty]
    private string _rankFilter = string.Empty;

    /// <summary>
    /// Default rank choices, used until LoadRankOptions replaces them from the "rank_list" setting.
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<string> _rankOptions = new() { "A", "B", "C", "D" };

    [ObservableProperty]
    private ObservableCollection<TagCategoryFilter> _tagCategoryFilters = new();

    [ObservableProperty]
    private TagFilterOption? _selectedIndustryDetail;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(FilterPanelWidth))]
    private bool _isFilterPanelOpen = true;

    public double FilterPanelWidth => IsFilterPanelOpen ? 220 : 44;

    [RelayCommand]
    private void ToggleFilterPanel() => IsFilterPanelOpen = !IsFilterPanelOpen;
    public CustomerListColumnSettings ColumnSettings { get; }
    [ObservableProperty]
    private bool _isSyncing;

    [ObservableProperty]
    private bool _isSyncMenuOpen;

    [ObservableProperty]
    private int _syncProgress;

    [ObservableProperty]
    private int _syncTotal;

    [ObservableProperty]
    private string _syncStatus = string.Empty;

    [ObservableProperty]
    private bool _mineOnly;

    /// <summary>「自分のお客様のみ」を切り替えたら即再検索する。</summary>
    partial void OnMineOnlyChanged(bool value)
    {
        if (_suppressSearch) return;
        CurrentPage = 1;
        SaveFilterState();
        _ = SearchAsync();
    }

    /// <summary>最後に検索した顧客一覧（CSV エクスポート用）。</summary>
    private IReadOnlyList<Customer> _cachedCustomers = Array.Empty<Customer>();

    [ObservableProperty]
    private string _bulkRank = string.Empty;

    [ObservableProperty]
    private string _bulkRegion = string.Empty;

    /// <summary>キーワードはタイピングのたびに走るためデバウンスする。</summary>
    partial void OnSearchKeywordChanged(string value)
    {
        if (_suppressSearch) return;
        CurrentPage = 1;
        SaveFilterState();
        // Unlike the other filters, the keyword waits for the debounce. The page reset and saved
        // state happen at once, but the search runs only after typing pauses.
        _ = DebounceSearchAsync();
    }

    partial void OnSegmentFilterChanged(string? value)
    {
        if (_suppressSearch) return;
        CurrentPage = 1;
        SaveFilterState();
        _ = SearchAsync();
    }

    partial void OnRegionFilterChanged(string? value)
    {
        // HasRegionFilter is computed from RegionFilter, so it is notified here before the
        // suppress check. This keeps the view in step even when the value is set in code.
        OnPropertyChanged(nameof(HasRegionFilter));
        if (_suppressSearch) return;
        CurrentPage = 1;
        SaveFilterState();
        _ = SearchAsync();
    }

    partial void OnRegionAreaFilterChanged(string? value)
    {
        if (_suppressSearch) return;
        // Prefecture and city are reset in code below. Suppressing keeps their own handlers from
        // each starting a search and rebuilding options, so this handler does the whole cascade
        // and then searches once.
        _suppressSearch = true;
        try
        {
            // The prefecture list is rebuilt for the new region before the selection is cleared.
            // City options are rebuilt after PrefectureFilter is null, so they cover every
            // prefecture of the region.
            RebuildPrefectureOptions();
            PrefectureFilter = null; // 地方を変えたら都道府県・市区町村は「指定なし」に戻す
            RebuildCityOptions();
            CityFilter = null;
        }
        finally
        {
            _suppressSearch = false;
        }
        CurrentPage = 1;
        SaveFilterState();
        _ = SearchAsync();
    }

    partial void OnPrefectureFilterChanged(string? value)
    {
        if (_suppressSearch) return;
        _suppressSearch = true;
        try
        {
            // City options are rebuilt for the new prefecture before the city selection is
            // cleared. The flag stops OnCityFilterChanged from starting a second search.
            RebuildCityOptions();
            CityFilter = null; // 都道府県を変えたら市区町村は「指定なし」に戻す
        }
        finally
        {
            _suppressSearch = false;
        }
        CurrentPage = 1;
        SaveFilterState();
        _ = SearchAsync();
    }

    partial void OnCityFilterChanged(string? value)
    {
        if (_suppressSearch) return;
        CurrentPage = 1;
        SaveFilterState();
        _ = SearchAsync();
    }

    partial void OnRankFilterChanged(string value)
    {
        if (_suppressSearch) return;
        CurrentPage = 1;
        SaveFilterState();
        _ = SearchAsync();
    }

    /// <summary>地域フィルターが指定されているか。</summary>
    public bool HasRegionFilter => !string.IsNullOrWhiteSpace(RegionFilter);

    /// <summary>
    /// HasIndustryDetailOptions reads Count, which is only notified when the whole collection is
    /// replaced. Every update in this class replaces the collection, so this handler keeps the flag
    /// current.
    /// </summary>
    partial void OnIndustryDetailOptionsChanged(ObservableCollection<TagFilterOption> value)
=> OnPropertyChanged(nameof(HasIndustryDetailOptions));

    partial void OnSelectedIndustryDetailChanged(TagFilterOption? value)
    {
        if (_suppressSearch) return;
        CurrentPage = 1;
        SaveFilterState();
        _ = SearchAsync();
    }

    partial void OnSelectedEventFilterChanged(EventFilterOption? value)
    {
        if (_suppressSearch) return;
        CurrentPage = 1;
        SaveFilterState();
        _ = SearchAsync();
    }

    partial void OnPageSizeChanged(int value)
    {
        // Returning to page 1 keeps the page inside the new page count. For example, page 5 at 50
        // per page would lie past the end at 500 per page.
        CurrentPage = 1;
        if (_suppressSearch) return;
        _ = SearchAsync();
    }

    /// <summary>
    /// Called by each TagCategoryFilter when its selection changes. A change in the industry column
    /// rebuilds the detail dropdown before the query is built, so the search sees the detail list
    /// of the new industry.
    /// </summary>
    private void OnTagCategorySelectionChanged(TagCategoryFilter filter)
    {
        if (_suppressSearch) return;
        if (filter.Category == TagCategory.Industry)
            RebuildIndustryDetailFilter(filter.SelectedOption?.IndustryCategory);
        CurrentPage = 1;
        SaveFilterState();
        _ = SearchAsync();
    }

    /// <summary>選択中の地方から都道府県の選択肢を固定値で再構築する。
    /// 地方が未選択なら全都道府県。</summary>
    private void RebuildPrefectureOptions() =>
        PrefectureOptions = new ObservableCollection<string>(
            string.IsNullOrEmpty(RegionAreaFilter)
                ? JapanGeography.Prefectures
                : JapanGeography.PrefecturesOf(RegionAreaFilter));

    /// <summary>LoadLocationDataAsync で取得したキャッシュと現在の都道府県・地方フィルターから市区町村の候補を再構築する。
    /// フィルター変更時は DB を参照しない。</summary>
    private void RebuildCityOptions()
    {
        // With a prefecture chosen, only its cities are kept. With only a region chosen, cities of
        // any prefecture in that region are kept; with neither, every city is kept. Empty city
        // names are dropped, duplicates are merged and the result is sorted, so two customers in
        // the same city give one option.
        var values = _allLocations
            .Where(l => !string.IsNullOrEmpty(l.City) &&
                        (string.IsNullOrEmpty(PrefectureFilter)
                            ? string.IsNullOrEmpty(RegionAreaFilter) || JapanGeography.RegionOf(l.Prefecture) == RegionAreaFilter
                            : l.Prefecture == PrefectureFilter))
            .Select(l => l.City)
            .Distinct()
            .OrderBy(x => x);

        CityOptions = new ObservableCollection<string>(values);
    }

    /// <summary>
    /// Builds one filter column per category in TagFilterCategoryOrder and skips categories that
    /// have no tags. prevSelected maps each category to an id: the industry category's enum value
    /// for Industry, the tag id for the others. A missing or stale id falls back to "(すべて)". The
    /// method ends by rebuilding the detail dropdown for the chosen industry.
    /// </summary>
    private void BuildTagCategoryFilters(IReadOnlyList<Tag> tagList, IReadOnlyDictionary<TagCategory, int?>? prevSelected)
    {
        _cachedTagList = tagList.ToList();
        var items = new ObservableCollection<TagCategoryFilter>();

        foreach (var (category, label) in TagFilterCategoryOrder)
        {
            // Industry options list every standard industry category plus the unclassified bucket,
            // not individual tags. The tags themselves appear in the detail dropdown.
            if (category == TagCategory.Industry)
            {
                // Industry options are the standard industry categories rather than the tag names.
                {
                    var options = new List<TagFilterOption>
                    {
                        new(null, "(すべて)")
                    };
                    foreach (var (cat, name) in IndustryCategoryHelper.GetAll())
                    {
                        // None is left out here and added once below as the unclassified bucket,
                        // so it never appears twice.
                        if (cat == IndustryCategory.Unknown) continue;
                        options.Add(new TagFilterOption(null, name, IndustryCategory: cat));
                    }
                    // Unclassified bucket: tags with category=Industry but no industry_category
                    options.Add(new TagFilterOption(null, UnclassifiedIndustryLabel, IndustryCategory: IndustryCategory.Unknown));

                    // Skip the filter entirely if there are no Industry-category tags at all
                    bool hasIndustryTags = tagList.Any(t => t.Category == TagCategory.Industry);
                    // With no Industry tag there is nothing to narrow, so no industry column is
                    // added. The detail dropdown is then emptied at the end, because no industry
                    // filter is found.
                    if (!hasIndustryTags) continue;

                    // The saved value is the industry category as an int. For example, a stored
                    // (int)IndustryCategory.Unknown selects the unclassified option. No saved value,
                    // or no match, selects "(すべて)".
                    int? prevId = prevSelected?.TryGetValue(category, out var v) == true ? v : (int?)null;
                    var selected = prevId != null
                        ? options.FirstOrDefault(o => o.IndustryCategory.HasValue && (int)o.IndustryCategory.Value == prevId)
                        : null;
                    selected ??= options[0];

                    items.Add(new TagCategoryFilter(category, label, options, selected,
                        OnTagCategorySelectionChanged));
                }
            }
            else
            {
                var catTags = tagList.Where(t => t.Category == category).ToList();
                if (catTags.Count == 0) continue;

                var options = new TagFilterOption[] { new(null, "(すべて)") }
                    .Concat(catTags.Select(t => new TagFilterOption(t.Id, t.Name)))
                    .ToList();

                int? prevId = prevSelected?.TryGetValue(category, out var v) == true ? v : (int?)null;
                // For a null saved id this matches "(すべて)", whose TagId is null. A tag deleted
                // since the value was saved finds no match and also falls back to options[0].
                var selected = options.FirstOrDefault(o => o.TagId == prevId) ?? options[0];

                items.Add(new TagCategoryFilter(category, label, options, selected, OnTagCategorySelectionChanged));
            }
        }

        // Replaced as a whole collection so that bindings pick up the new set of columns.
        TagCategoryFilters = items;

        var industryFilter = TagCategoryFilters.FirstOrDefault(f => f.Category == TagCategory.Industry);
        // Runs after TagCategoryFilters is assigned. With no industry column the argument is null
        // and the detail dropdown is emptied.
        RebuildIndustryDetailFilter(industryFilter?.SelectedOption?.IndustryCategory);
    }

    /// <summary>
    /// Detail options are the Industry tags inside the chosen category, sorted by name, behind a
    /// "(すべて)" entry. A null category (from "(すべて)") or a category without tags empties the list
    /// and clears the selection, which collapses the dropdown through HasIndustryDetailOptions.
    /// </summary>
    private void RebuildIndustryDetailFilter(IndustryCategory? selectedCategory)
    {
        if (selectedCategory == null)
        {
            IndustryDetailOptions = new ObservableCollection<TagFilterOption>();
            SelectedIndustryDetail = null;
            return;
        }

        // _cachedTagList is refreshed by BuildTagCategoryFilters.
        var matchingTags = _cachedTagList
            .Where(t => t.Category == TagCategory.Industry && IsInIndustryCategory(t, selectedCategory.Value))
            .OrderBy(t => t.Name)
            .ToList();

        if (matchingTags.Count == 0)
        {
            IndustryDetailOptions = new ObservableCollection<TagFilterOption>();
            SelectedIndustryDetail = null;
            return;
        }

        var options = new TagFilterOption[] { new(null, "(すべて)") }
            .Concat(matchingTags.Select(t => new TagFilterOption(t.Id, t.Name)))
            .ToList();

        IndustryDetailOptions = new ObservableCollection<TagFilterOption>(options);

        // The previous detail tag is read from the filter state, which SaveFilterState and
        // RefreshFiltersAsync write. A tag that no longer fits the chosen category finds no match
        // and falls back to "(すべて)".
        int? prevDetailId = _filterState.IndustryDetailTagId;
        var selectedDetail = prevDetailId != null
            ? options.FirstOrDefault(o => o.TagId == prevDetailId)
            : null;
        SelectedIndustryDetail = selectedDetail ?? options[0];
    }

    /// <summary>
    /// The unclassified choice (None) matches tags whose industry category is null or None; any
    /// other category matches only its own tags.
    /// </summary>
    private static bool IsInIndustryCategory(Tag tag, IndustryCategory category)
        => category == IndustryCategory.Unknown
            ? tag.IndustryCategory == null || tag.IndustryCategory == IndustryCategory.Unknown
            : tag.IndustryCategory == category;

    /// <summary>
    /// Copies every condition into the shared filter state and marks it as holding state, so
    /// RestoreStateAsync takes its restoring path. The Industry entry stores the selected industry
    /// category as an int (null for "(すべて)"), and the other entries store the selected tag id. This
    /// matches what BuildTagCategoryFilters expects in prevSelected.
    /// </summary>
    private void SaveFilterState()
    {
        _filterState.SearchKeyword = SearchKeyword;
        _filterState.SegmentFilter = SegmentFilter;
        _filterState.RegionFilter = RegionFilter;
        _filterState.RegionAreaFilter = RegionAreaFilter;
        _filterState.PrefectureFilter = PrefectureFilter;
        _filterState.CityFilter = CityFilter;
        _filterState.RankFilter = RankFilter;
        _filterState.TagFilterByCategory = TagCategoryFilters.ToDictionary(
            f => f.Category,
            f => f.Category == TagCategory.Industry
                ? (f.SelectedOption is { IndustryCategory: not null } o ? (int)o.IndustryCategory! : null as int?)
                : f.SelectedOption?.TagId);
        _filterState.IndustryDetailTagId = SelectedIndustryDetail?.TagId;
        _filterState.EventId            = SelectedEventFilter?.EventId;
        _filterState.MineOnly           = MineOnly;
        _filterState.CurrentPage        = CurrentPage;
        _filterState.PageSize           = PageSize;
        _filterState.SortColumn         = SortColumn;
        _filterState.SortDescending     = SortDescending;
        _filterState.HasState           = true;
    }

    /// <summary>
    /// Each call cancels the previous pending delay and starts a new 300 ms one. Typing three
    /// letters within that time leads to one search, 300 ms after the last letter. The token covers
    /// only the delay, so a search already running is not stopped, and the cancellation of a
    /// superseded delay is swallowed.
    /// </summary>
    private async Task DebounceSearchAsync()
    {
        _debounceTokenSource?.Cancel();
        _debounceTokenSource = new CancellationTokenSource();
        try
        {
            await Task.Delay(300, _debounceTokenSource.Token);
            await SearchAsync();
        }
        catch (TaskCanceledException) { }
    }

    /// <summary>
    /// The "rank_list" setting is a JSON array of strings. A JSON null gives an empty list, and a
    /// missing or empty setting gives the default A to D.
    /// </summary>
    private void LoadRankOptions()
    {
        var jsonStr = _secureSettings.Get("rank_list");
        if (!string.IsNullOrEmpty(jsonStr))
        {
            var list = System.Text.Json.JsonSerializer.Deserialize<List<string>>(jsonStr) ?? new List<string>();
            RankOptions = new ObservableCollection<string>(list);
        }
        else
        {
            RankOptions = new ObservableCollection<string> { "A", "B", "C", "D" };
        }
    }

    /// <summary>セキュアストレージから属性一覧を取得して SegmentOptions と SegmentEditOptions に設定する。</summary>
    private void LoadSegmentOptions()
    {
        // A missing setting gives an empty filter list and leaves only "（なし）" in the edit choices.
        var jsonStr = _secureSettings.Get("segment_list");
        var list = string.IsNullOrEmpty(jsonStr)
            ? new List<string>()
            : System.Text.Json.JsonSerializer.Deserialize<List<string>>(jsonStr) ?? new List<string>();
        SegmentOptions = new ObservableCollection<string>(list);
        SegmentEditOptions = new ObservableCollection<string>(["（なし）", .. list]);
    }

    /// <summary>地域の選択肢（<see cref="AI_CRM.Core.Domain.JapanGeography.Regions"/>）を
    /// クエリなしで設定する。</summary>
    private void LoadRegionOptions() =>
        RegionOptions = new ObservableCollection<string>(JapanGeography.Regions);

    public async Task LoadAsync()
    {
        // 明示的なリロード要求は保持している検索条件を捨てて新規ロードとする。
        _filterState.HasState = false;

        LoadRankOptions();
        LoadSegmentOptions();
        LoadRegionOptions();

        // All option collections and filter values are set with searches suppressed, so the
        // handlers do not each start a query; one search runs after the flag is cleared. The
        // finally block clears the flag even when a repository call throws.
        _suppressSearch = true;
        try
        {
            await LoadLocationDataAsync();

            var tagList = (await _tagRepository.GetAllAsync()).ToList();
            BuildTagCategoryFilters(tagList, null);

            AvailableTagsForBulk = new ObservableCollection<TagFilterOption>(
                tagList.Select(t => new TagFilterOption(t.Id, t.Name)));

            var events = await _eventRepository.GetAllAsync();
            var eventOptions = new EventFilterOption[] { new(null, "(すべて)") }
                .Concat(events.Select(e => new EventFilterOption(e.Id, $"{e.Name} ({e.EventDate:yyyy/MM/dd})")))
                .ToList();
            EventFilterOptions = new ObservableCollection<EventFilterOption>(eventOptions);
            // Selects "(すべて)", which is always the first entry.
            SelectedEventFilter = EventFilterOptions.First();

            SearchKeyword = "";
            SegmentFilter = null;
            RankFilter = string.Empty;
            RegionFilter = null;
            RegionAreaFilter = null;
            PrefectureFilter = null;
            CityFilter = null;
            RebuildPrefectureOptions();
            RebuildCityOptions();
            MineOnly = false;
        }
        finally
        {
            _suppressSearch = false;
        }

        await SearchAsync();
    }

    /// <summary>画面を離れる前の状態（検索条件・ページ・並び順・ページサイズ）を
    /// 復元して一覧を表示する。状態を持っていない場合は既定状態で新規ロードする。</summary>
    public async Task RestoreStateAsync()
    {
        // Without saved state, either on a first visit or after LoadAsync cleared it, this falls
        // back to a fresh load.
        if (!_filterState.HasState)
        {
            await LoadAsync();
            return;
        }

        LoadRankOptions();
        LoadSegmentOptions();
        LoadRegionOptions();

        _suppressSearch = true;
        try
        {
            await LoadLocationDataAsync();

            var tagList = (await _tagRepository.GetAllAsync()).ToList();
            // Passing the saved selections lets the rebuilt tag columns pick the same choices
            // again. RebuildIndustryDetailFilter reads the saved detail tag from the filter state
            // itself.
            BuildTagCategoryFilters(tagList, _filterState.TagFilterByCategory);

            AvailableTagsForBulk = new ObservableCollection<TagFilterOption>(
                tagList.Select(t => new TagFilterOption(t.Id, t.Name)));

            var events = await _eventRepository.GetAllAsync();
            var eventOptions = new EventFilterOption[] { new(null, "(すべて)") }
                .Concat(events.Select(e => new EventFilterOption(e.Id, $"{e.Name} ({e.EventDate:yyyy/MM/dd})")))
                .ToList();
            EventFilterOptions = new ObservableCollection<EventFilterOption>(eventOptions);
            // Falls back to "(すべて)" when the saved event no longer exists.
            SelectedEventFilter = EventFilterOptions.FirstOrDefault(o => o.EventId == _filterState.EventId)
                                  ?? EventFilterOptions.First();

            SearchKeyword = _filterState.SearchKeyword;
            SegmentFilter = _filterState.SegmentFilter;
            RankFilter = _filterState.RankFilter;
            RegionFilter = _filterState.RegionFilter;
            // Order matters here: with searches suppressed, the region handler does not cascade.
            // So prefecture options are rebuilt after the saved region is set and before the saved
            // prefecture, and city options after that. Each rebuild reads the filter set just
            // above it.
            RegionAreaFilter = _filterState.RegionAreaFilter;
            RebuildPrefectureOptions();
            PrefectureFilter = _filterState.PrefectureFilter;
            RebuildCityOptions();
            CityFilter = _filterState.CityFilter;
            MineOnly = _filterState.MineOnly;
            SortColumn = _filterState.SortColumn;
            SortDescending = _filterState.SortDescending;
            // PageSize is set before CurrentPage because OnPageSizeChanged resets the page to 1.
            // Assigning the saved page afterwards keeps it.
            PageSize = _filterState.PageSize;
            CurrentPage = _filterState.CurrentPage;
        }
        finally
        {
            _suppressSearch = false;
        }

        // If the saved page now lies past the end, SearchAsync moves to the last page.
        await SearchAsync();
    }

    /// <summary>
    /// Reloads tag and event options, which can change elsewhere, while keeping the other filters,
    /// page and sort as they are. The current selections are carried over and one search runs at
    /// the end.
    /// </summary>
    public async Task RefreshFiltersAsync()
    {
        _suppressSearch = true;
        try
        {
            // Same shape as the tag map in SaveFilterState: the industry category value for
            // Industry, the tag id for the others.
            var prevSelected = TagCategoryFilters
                .ToDictionary(
                    f => f.Category,
                    f => f.Category == TagCategory.Industry
                        ? (f.SelectedOption is { IndustryCategory: not null } o ? (int)o.IndustryCategory! : null as int?)
                        : f.SelectedOption?.TagId);

            var prevEventId = SelectedEventFilter?.EventId;

            // Preserve detail selection before tags are reloaded
            _filterState.IndustryDetailTagId = SelectedIndustryDetail?.TagId;

            var tagList = (await _tagRepository.GetAllAsync()).ToList();
            BuildTagCategoryFilters(tagList, prevSelected);

            AvailableTagsForBulk = new ObservableCollection<TagFilterOption>(
                tagList.Select(t => new TagFilterOption(t.Id, t.Name)));

            var events = await _eventRepository.GetAllAsync();
            var eventOptions = new EventFilterOption[] { new(null, "(すべて)") }
                .Concat(events.Select(e => new EventFilterOption(e.Id, $"{e.Name} ({e.EventDate:yyyy/MM/dd})")))
                .ToList();
            EventFilterOptions = new ObservableCollection<EventFilterOption>(eventOptions);
            SelectedEventFilter = EventFilterOptions.FirstOrDefault(o => o.EventId == prevEventId)
                                  ?? EventFilterOptions.First();
        }
        finally
        {
            _suppressSearch = false;
        }

        await SearchAsync();
    }

    [RelayCommand]
    private async Task Search()
    {
        await SearchAsync();
    }

    private async Task SearchAsync()
    {
        IsBusy = true;
        try
        {
            // An empty or whitespace keyword becomes null. The Industry column is left out of
            // RequiredTagIds because its options carry an industry category instead of a tag id;
            // it goes into IndustryCategory, and the detail tag goes into IndustryTagId. Columns
            // at "(すべて)" have a null TagId and are dropped. With MineOnly on, the signed-in user's
            // id is passed, or null when there is none.
            var query = new CustomerSearchQuery
            {
                Keyword = string.IsNullOrWhiteSpace(SearchKeyword) ? null : SearchKeyword,
                Segment = SegmentFilter,
                Region = RegionFilter,
                RegionArea = RegionAreaFilter,
                Prefecture = PrefectureFilter,
                City = CityFilter,
                Rank = RankFilter,
                RequiredTagIds = TagCategoryFilters
                    .Where(f => f.Category != TagCategory.Industry)
                    .Select(f => f.SelectedOption?.TagId)
                    .Where(id => id.HasValue)
                    .Select(id => id!.Value)
                    .ToList(),
                // Industry (single-select + cascade detail):
                IndustryCategory = TagCategoryFilters
                    .FirstOrDefault(f => f.Category == TagCategory.Industry)?.SelectedOption?.IndustryCategory,
                IndustryTagId = SelectedIndustryDetail?.TagId,
                EventId = SelectedEventFilter?.EventId,
                AssignedUserId = MineOnly ? _currentUser.CurrentUser?.Id : null,
                Page = CurrentPage,
                PageSize = PageSize,
                SortColumn = SortColumn,
                SortDescending = SortDescending
            };

            // 件数とページ本体は別々の SELECT なので、待つ前に両方走らせる。
            var searchTask = _customerService.SearchAsync(query);
            var countTask = _customerService.CountAsync(query);
            await Task.WhenAll(searchTask, countTask);

            var results = await searchTask;
            TotalCount = await countTask;

            // After deletions or narrower filters, the stored page can lie past the end. For
            // example, at page 3 with 100 per page and a new count of 150, TotalPages is 2, so the
            // page moves to 2 and that page is queried again; the count stays valid.
            if (CurrentPage > TotalPages && TotalPages > 0)
            {
                CurrentPage = TotalPages;
                query.Page = CurrentPage;
                results = await _customerService.SearchAsync(query);
            }

            // Kept for export, which writes exactly the rows of this page.
            _cachedCustomers = results.ToList();
            // Each row shows Industry tag names and other tag names as separate text joined by
            // "、". Only the first email and the first phone are shown, as empty text when there is
            // none.
            var vms = _cachedCustomers.Select(c =>
            {
                var vm = new CustomerListItemVm
                {
                    Id = c.Id,
                    LastName = c.LastName,
                    FirstName = c.FirstName,
                    Company = c.Company,
                    Title = c.Title,
                    SegmentValue = SegmentDisplay.ToDisplay(c.Segment),
                    RankValue = c.Rank,
                    Region = c.Region,
                    Prefecture = c.Prefecture,
                    City = c.City,
                    IndustryTags = string.Join("、", c.CustomerTags
                        .Where(ct => ct.Tag?.Category == TagCategory.Industry)
                        .Select(ct => ct.Tag?.Name)
                        .Where(n => !string.IsNullOrEmpty(n))),
                    Tags = string.Join("、", c.CustomerTags
                        .Where(ct => ct.Tag is not null && ct.Tag.Category != TagCategory.Industry)
                        .Select(ct => ct.Tag!.Name)
                        .Where(n => !string.IsNullOrEmpty(n))),
                    PrimaryEmail = c.EmailAddresses.FirstOrDefault()?.Value ?? "",
                    PrimaryPhone = c.PhoneNumbers.FirstOrDefault()?.Value ?? "",
                    HasLine = c.SnsAccounts.Any(s => s.Kind == SnsKind.Line),
                    HasFacebook = c.SnsAccounts.Any(s => s.Kind == SnsKind.Facebook),
                    LastContactedAt = c.LastContactedAt,
                    CreatedAt = c.CreatedAt,
                    IsOptedOut = c.IsOptedOut,
                    OptOutChangedAsync = OnItemOptOutChangedAsync,
                };
                // Subscribing lets inline edits and selection changes on a row reach
                // OnItemPropertyChanged.
                vm.PropertyChanged += OnItemPropertyChanged;
                return vm;
            });

            // The collection is replaced rather than refilled, so the view gets one change for the
            // whole page.
            Customers = new ObservableCollection<CustomerListItemVm>(vms);
        }
        catch (InvalidOperationException ex)
        {
            await ShowSearchFailedAsync(ex);
        }
        catch (DbException ex)
        {
            await ShowSearchFailedAsync(ex);
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>検索失敗時の案内。空の表ではなく失敗として見せる。</summary>
    private Task ShowSearchFailedAsync(Exception ex) =>
        _dialogService.WarnAsync(
            "お客様一覧を読み込めませんでした。\n\n" +
            "左のメニューの「お客様一覧」をもう一度押してください。" +
            "えにしを起動し直しても同じ表示が出る場合は、この画面を写してお問い合わせください。\n\n" +
            "詳細: " + ex.Message,
            "読み込みエラー");

    // --- Selection / Bulk ops ---
    public int SelectedCount => Customers.Count(c => c.IsSelected);
    /// <summary>
    /// Both values are recomputed from the rows. OnItemPropertyChanged and BulkDelete raise their
    /// change notifications.
    /// </summary>
    public bool HasSelection => Customers.Any(c => c.IsSelected);

    [RelayCommand]
    private void SelectAll()
    {
        // Acts as a toggle: when every row is already selected it clears them all, otherwise it
        // selects all. On an empty list nothing happens.
        bool allSelected = Customers.Any() && Customers.All(c => c.IsSelected);
        foreach (var c in Customers) c.IsSelected = !allSelected;
    }

    [RelayCommand]
    private async Task BulkAddTag()
    {
        // Nothing happens until a tag is chosen; the pattern also takes the id out of the
        // nullable.
        if (SelectedBulkTag?.TagId is not int tagId) return;

        var selected = Customers.Where(c => c.IsSelected).ToList();
        if (!selected.Any()) return;

        IsBusy = true;
        try
        {
            var ids = selected.Select(c => c.Id);
            // One service call covers all selected ids. The rows are not reloaded, so the tag
            // columns show the new tag only after the next search.
            await _customerService.BulkAddTagAsync(ids, tagId);

            await _dialogService.InfoAsync($"選択した {selected.Count} 件に「{SelectedBulkTag.DisplayName}」タグを付与しました。", "タグ付与完了");
        }
        catch (Exception ex)
        {
            await _dialogService.ErrorAsync("タグ付与に失敗しました。\n\n" + ex.Message, "エラー");
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task BulkDelete()
    {
        // The admin check comes before the selection and confirmation, so a non-admin gets the
        // notice even with nothing selected.
        if (!IsAdmin) { await ShowAdminOnlyNoticeAsync("お客様の一括削除"); return; }

        var selected = Customers.Where(c => c.IsSelected).ToList();
        if (!selected.Any()) return;

        if (!await _dialogService.ConfirmAsync(
            $"選択した {selected.Count} 件を削除しますか？\nこの操作は元に戻せません。",
            "一括削除の確認",
            DialogIcon.Warning))
            return;

        IsBusy = true;
        try
        {
            // Rows are deleted one at a time and removed from the list as each delete succeeds. If
            // one fails, the earlier ones are already gone and the count adjustment below is not
            // reached.
            foreach (var item in selected)
            {
                await _customerService.DeleteCustomerAsync(item.Id);
                Customers.Remove(item);
            }

            // The total is lowered locally instead of searching again, so the page keeps its
            // remaining rows and the pager reflects the smaller count.
            TotalCount -= selected.Count;
            OnPropertyChanged(nameof(SelectedCount));
            OnPropertyChanged(nameof(HasSelection));
        }
        catch (Exception ex)
        {
            await _dialogService.ErrorAsync("一括削除に失敗しました。\n\n" + ex.Message, "エラー");
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task BulkEditSegment(string? segmentStr)
    {
        // The command parameter is the display text chosen in the bulk edit dialog.
        if (segmentStr is null) return;

        var selected = Customers.Where(c => c.IsSelected).ToList();
        if (!selected.Any()) return;

        // 一覧の表示値を DB 表現へ変換。
        var stored = SegmentDisplay.ToStored(segmentStr);

        IsBusy = true;
        try
        {
            // Each customer is loaded, changed and saved separately, and its row is updated only
            // after its save. Customers that no longer exist are skipped. On an error the loop
            // stops, and earlier customers keep the new value.
            foreach (var item in selected)
            {
                var customer = await _customerService.GetCustomerByIdAsync(item.Id);
                if (customer is null) continue;
                customer.Segment = stored;
                await _customerService.UpdateCustomerAsync(customer);
                // The row shows the display form of the stored value, so it looks the same as a
                // freshly loaded row.
                item.SegmentValue = SegmentDisplay.ToDisplay(stored);
            }
        }
        catch (Exception ex)
        {
            await _dialogService.ErrorAsync("一括変更に失敗しました。\n\n" + ex.Message, "エラー");
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task BulkEditRank()
    {
        // Whitespace-only input is ignored, so this command never writes an empty rank.
        if (string.IsNullOrWhiteSpace(BulkRank)) return;

        var selected = Customers.Where(c => c.IsSelected).ToList();
        if (!selected.Any()) return;

        IsBusy = true;
        try
        {
            foreach (var item in selected)
            {
                var customer = await _customerService.GetCustomerByIdAsync(item.Id);
                if (customer is null) continue;
                customer.Rank = BulkRank;
                await _customerService.UpdateCustomerAsync(customer);
                item.RankValue = BulkRank;
            }
        }
        catch (Exception ex)
        {
            await _dialogService.ErrorAsync("一括変更に失敗しました。\n\n" + ex.Message, "エラー");
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task BulkEditRegion()
    {
        // Whitespace-only input is ignored, so this command never writes an empty region.
        if (string.IsNullOrWhiteSpace(BulkRegion)) return;

        var selected = Customers.Where(c => c.IsSelected).ToList();
        if (!selected.Any()) return;

        IsBusy = true;
        try
        {
            foreach (var item in selected)
            {
                var customer = await _customerService.GetCustomerByIdAsync(item.Id);
                if (customer is null) continue;
                customer.Region = BulkRegion;
                await _customerService.UpdateCustomerAsync(customer);
                item.Region = BulkRegion;
            }
        }
        catch (Exception ex)
        {
            await _dialogService.ErrorAsync("一括変更に失敗しました。\n\n" + ex.Message, "エラー");
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// 一覧のインライン編集（属性・重要度・姓・名・会社名・役職・地域）は行の変更ごとに保存する。
    /// </summary>
    private async void OnItemPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Declared async void because it is an event handler. SaveItemAsync catches its own
        // errors, so none escape to the row raising the event.
        if (sender is not CustomerListItemVm item) return;
        // Selection changes only refresh the counters and are never saved.
        if (e.PropertyName == nameof(CustomerListItemVm.IsSelected))
        {
            OnPropertyChanged(nameof(SelectedCount));
            OnPropertyChanged(nameof(HasSelection));
            return;
        }

        // Only these seven properties are saved. Any other change, such as the opt-out flag
        // handled by OnItemOptOutChangedAsync, is ignored here.
        switch (e.PropertyName)
        {
            case nameof(CustomerListItemVm.SegmentValue):
            case nameof(CustomerListItemVm.RankValue):
            case nameof(CustomerListItemVm.FirstName):
            case nameof(CustomerListItemVm.Region):
            case nameof(CustomerListItemVm.LastName):
            case nameof(CustomerListItemVm.Company):
            case nameof(CustomerListItemVm.Title):
                break;
            default:
                return;
        }

        await SaveItemAsync(item);
    }

    /// <summary>
    /// Reloads the customer, copies all seven editable fields from the row (not just the changed
    /// one), then saves. The segment goes back through SegmentDisplay.ToStored, the reverse of the
    /// mapping used when rows are built. A customer that no longer exists is skipped without a
    /// message.
    /// </summary>
    private async Task SaveItemAsync(CustomerListItemVm item)
    {
        try
        {
            var customer = await _customerService.GetCustomerByIdAsync(item.Id);
            if (customer is null) return;
            customer.Segment = SegmentDisplay.ToStored(item.SegmentValue);
            customer.Rank = item.RankValue;
            customer.Region = item.Region;
            customer.LastName = item.LastName;
            customer.FirstName = item.FirstName;
            customer.Company = item.Company;
            customer.Title = item.Title;
            await _customerService.UpdateCustomerAsync(customer);
        }
        catch (Exception ex)
        {
            await _dialogService.ErrorAsync("更新に失敗しました。\n" + ex.Message, "エラー");
        }
    }

    /// <summary>
    /// 行のメール対象外チェックの切替を配信除外の設定へ反映する。
    /// </summary>
    private async Task OnItemOptOutChangedAsync(CustomerListItemVm item, bool isOptedOut)
    {
        // Wired as OptOutChangedAsync on each row; the row passes itself and the new checkbox
        // value.
        try
        {
            if (isOptedOut)
                await _sesProfileService.OptOutAsync(item.Id);
            else
                await _sesProfileService.OptInAsync(item.Id);
        }
        catch (Exception ex)
        {
            // 反映に失敗したらチェックを戻して案内する。
            item.SetOptOutSilently(!isOptedOut);
            await _dialogService.WarnAsync(
                $"{item.FullName} 様のメール対象外の状態の更新に失敗しました。\n{ex.Message}",
                "メール対象外エラー");
        }
    }

    [RelayCommand]
    private async Task ClearFilter()
    {
        SearchKeyword = "";
        SegmentFilter = null;
        RankFilter = string.Empty;
        RegionFilter = null;
        RegionAreaFilter = null;
        PrefectureFilter = null;
        CityFilter = null;
        // Tag filters, the detail tag and MineOnly are reset with searches suppressed. Because
        // OnTagCategorySelectionChanged then returns early, setting the industry column back to
        // "(すべて)" does not rebuild the detail list, so it is cleared by hand here.
        _suppressSearch = true;
        foreach (var f in TagCategoryFilters)
            f.SelectedOption = f.Options.FirstOrDefault();
        // 業種を「指定なし」に戻したら細目タグ絞り込みも解除
        IndustryDetailOptions = [];
        SelectedIndustryDetail = null;
        MineOnly = false;
        _suppressSearch = false;
        SelectedEventFilter = EventFilterOptions.FirstOrDefault();
        await SearchAsync();
    }

    /// <summary>
    /// Loads the distinct prefecture and city pairs once into _allLocations. Later filter changes
    /// rebuild their options from this cache.
    /// </summary>
    private async Task LoadLocationDataAsync()
    {
        var locations = await _customerService.GetDistinctLocationsAsync();
        _allLocations = locations.ToList();
        RegionAreaOptions = new ObservableCollection<string>(JapanGeography.Regions);
        RebuildPrefectureOptions();
        RebuildCityOptions();
    }

    [RelayCommand]
    private async Task DeleteCustomer(CustomerListItemVm item)
    {
        if (item is null) return;
        // The admin check comes before the confirmation dialog, so a non-admin is never asked to
        // confirm.
        if (!IsAdmin) { await ShowAdminOnlyNoticeAsync("お客様の削除"); return; }

        if (!await _dialogService.ConfirmAsync(
            $"「{item.FullName}」を削除しますか？\nこの操作は元に戻せません。",
            "顧客削除の確認",
            DialogIcon.Warning))
            return;

        IsBusy = true;
        try
        {
            await _customerService.DeleteCustomerAsync(item.Id);
            Customers.Remove(item);
        }
        catch (Exception ex)
        {
            await _dialogService.ErrorAsync("削除に失敗しました。\n\n" + ex.Message, "エラー");
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task OpenDetail(object? parameter)
    {
        if (parameter is not CustomerListItemVm item) return;
        try
        {
            // Saves the conditions first, so RestoreStateAsync can bring the list back to this
            // page and filter when the user returns from the detail screen.
            SaveFilterState();
            // A detail view model comes from the service provider and is loaded before navigation,
            // so a failed load shows an error and the list stays open.
            var detailVm = (CustomerDetailViewModel)_serviceProvider.GetService(typeof(CustomerDetailViewModel))!;
            await detailVm.LoadAsync(item.Id);
            _navigationService.NavigateTo(detailVm);
        }
        catch (Exception ex)
        {
            await _dialogService.ErrorAsync("顧客詳細の表示に失敗しました。\n\n" + ex.Message, "エラー");
        }
    }

    [RelayCommand]
    private async Task NewCustomer()
    {
        try
        {
            var detailVm = (CustomerDetailViewModel)_serviceProvider.GetService(typeof(CustomerDetailViewModel))!;
            // Loads with 0 as the id instead of an existing customer's id.
            await detailVm.LoadAsync(0);
            _navigationService.NavigateTo(detailVm);
        }
        catch (Exception ex)
        {
            await _dialogService.ErrorAsync("新規登録画面の表示に失敗しました。\n\n" + ex.Message, "エラー");
        }
    }

    [RelayCommand]
    private void Import()
        => _navigationService.NavigateToImportWizard();

    [RelayCommand]
    private async Task ExportToCsv()
    {
        // Admin is checked before the plan, so a non-admin sees the permission notice even on a
        // plan without export.
        if (!IsAdmin)
        {
            await ShowAdminOnlyNoticeAsync("エクスポート（CSV / Excel）");
            return;
        }
        if (!CanUseExport)
        {
            await ShowUpgradeNoticeAsync("エクスポート（CSV / Excel）");
            return;
        }

        string? savePath = await _filePicker.SaveFileAsync(
            "CSVファイルに保存",
            $"顧客一覧_{DateTime.Now:yyyyMMdd}",
            [new FileFilter("CSVファイル", ["csv"])]);

        if (savePath is null) return;

        IsBusy = true;
        try
        {
            // Writes the rows of the last search: only the page on screen, with the current
            // filters and sort, not every matching customer.
            var bytes = await _exportService.ExportToCsvAsync(_cachedCustomers);
            await File.WriteAllBytesAsync(savePath, bytes);
            await _dialogService.InfoAsync("CSVを出力しました。\n" + savePath, "完了");
        }
        catch (Exception ex)
        {
            await _dialogService.ErrorAsync("エクスポートに失敗しました。\n" + ex.Message, "エラー");
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task ExportToExcel()
    {
        if (!IsAdmin)
        {
            await ShowAdminOnlyNoticeAsync("エクスポート（CSV / Excel）");
            return;
        }
        if (!CanUseExport)
        {
            await ShowUpgradeNoticeAsync("エクスポート（CSV / Excel）");
            return;
        }

        string? savePath = await _filePicker.SaveFileAsync(
            "Excelファイルに保存",
            $"顧客一覧_{DateTime.Now:yyyyMMdd}",
            [new FileFilter("Excelファイル", ["xlsx"])]);

        if (savePath is null) return;

        IsBusy = true;
        try
        {
            // As with CSV, only the rows of the current page are written.
            var bytes = await _exportService.ExportToExcelAsync(_cachedCustomers);
            await File.WriteAllBytesAsync(savePath, bytes);
            await _dialogService.InfoAsync("Excelファイルを出力しました。\n" + savePath, "完了");
        }
        catch (Exception ex)
        {
            await _dialogService.ErrorAsync("エクスポートに失敗しました。\n" + ex.Message, "エラー");
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task AutoMerge()
    {
        if (!await _dialogService.ConfirmAsync(
            "氏名（姓＋名）と会社名がともに一致する顧客を自動的にマージします。\n" +
            "最も古い登録日のレコードが残り、それ以外は統合されます。\n\n実行しますか？",
            "自動マージの確認",
            DialogIcon.Question))
            return;

        IsBusy = true;
        try
        {
            // total is the number of records merged and groups is the number of duplicate sets.
            // The list is searched again only when something was merged.
            var (total, groups) = await _customerService.AutoMergeStrictDuplicatesAsync();
            if (total == 0)
            {
                await _dialogService.InfoAsync("マージ対象の重複顧客は見つかりませんでした。", "自動マージ完了");
                return;
            }
            await _dialogService.InfoAsync($"{groups} グループ、{total} 件のレコードを自動マージしました。", "自動マージ完了");
            await SearchAsync();
        }
        catch (Exception ex)
        {
            await _dialogService.ErrorAsync("自動マージに失敗しました。\n\n" + ex.Message, "エラー");
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task DetectDuplicates()
    {
        try
        {
            // The dialog view model comes from the container and is loaded before the window
            // opens. The list is searched again only when the dialog reports that a merge
            // happened.
            var vm = _serviceProvider.GetRequiredService<DuplicateMergeViewModel>();
            await vm.LoadAsync();
            await _childWindowService.ShowDialogAsync(vm);
            if (vm.MergedAny)
                await SearchAsync();
        }
        catch (Exception ex)
        {
            await _dialogService.ErrorAsync("確認に失敗しました。\n\n" + ex.Message, "エラー");
        }
    }

    [RelayCommand]
    private Task SyncToGoogleContacts() => RunGoogleSync(forceAll: false);

    [RelayCommand]
    private Task ForceFullSyncToGoogleContacts() => RunGoogleSync(forceAll: true);

    /// <summary>
    /// Checks run in this order: close the menu, check the plan, confirm a full sync, then check
    /// the account link. The busy state is set only after all of them, so an early return leaves
    /// nothing to reset. The finally block clears the busy state on every later exit.
    /// </summary>
    private async Task RunGoogleSync(bool forceAll)
    {
        IsSyncMenuOpen = false;
        if (!CanUseGoogleSync)
        {
            await ShowUpgradeNoticeAsync("Google連絡先同期");
            return;
        }

        if (forceAll)
        {
            if (!await _dialogService.ConfirmAsync(
                "前回同期日時を無視して、全顧客の連絡先を Google に全件同期します。\nよろしいですか？",
                "全件同期の確認",
                DialogIcon.Question))
                return;
        }

        if (!_googleContactsService.IsAuthenticated)
        {
            SyncStatus = "先に設定画面でGoogleアカウントを連携してください";
            return;
        }

        IsSyncing = true;
        SyncStatus = "同期対象を取得中...";
        _navigationService.SetContactSyncBusy(true, "同期対象を取得中...");

        try
        {
            // 一覧（_cachedCustomers）はページ単位なので、専用クエリで全件取る。
            using var scope = _serviceProvider.CreateScope();
            // The repository is taken from a new DI scope that lives until the try block ends.
            var customers = (await scope.ServiceProvider.GetRequiredService<Core.Interfaces.ICustomerRepository>()
                .GetAllForContactSyncAsync()).ToList();

            IReadOnlyList<Customer> targets;
            if (forceAll)
            {
                targets = customers;
            }
            else
            {
                var lastSyncAtStr = _secureSettings.Get("google_last_sync_at");
                // The stored time is parsed with RoundtripKind to match the "O" format written
                // after each sync. A missing or unreadable value counts as never synced and
                // selects every customer.
                DateTime? lastSyncAt = DateTime.TryParse(lastSyncAtStr, null,
                    System.Globalization.DateTimeStyles.RoundtripKind, out var parsed)
                    ? parsed : null;

                if (lastSyncAt == null)
                {
                    targets = customers;
                }
                else
                {
                    // Differential targets are customers never pushed to Google (no resource
                    // name), plus customers changed after the last sync; CreatedAt is used when
                    // UpdatedAt is null. For example, with a last sync at 10:00, a customer
                    // updated at 11:00 is included, but one updated at 9:00 that has a resource
                    // name is not.
                    targets = customers
                        .Where(c => c.GoogleResourceName == null ||
                                    (c.UpdatedAt ?? c.CreatedAt) > lastSyncAt.Value)
                        .ToList();
                }
            }

            if (!targets.Any())
            {
                SyncStatus = "前回の同期以降、更新された顧客はいません。";
                return;
            }

            // A full sync already had its own confirmation, so only the differential path asks
            // about a large target set.
            if (!forceAll && !await ConfirmLargeDifferentialSyncAsync(targets.Count, customers.Count, "Google"))
            {
                SyncStatus = "同期をキャンセルしました。";
                return;
            }

            SyncStatus = $"Googleコンタクトに同期中... (対象: {targets.Count} 件)";
            _navigationService.SetContactSyncBusy(true, $"Googleコンタクトに同期中...（対象: {targets.Count} 件）",
                0, targets.Count);
            // Progress<T> posts each report to the context captured here, so
            // ReportContactSyncProgress updates properties on the thread that started the sync.
            var progress = new Progress<(int current, int total)>(ReportContactSyncProgress);
            var result = await _googleContactsService.SyncCustomersAsync(targets, progress);

            // Saved as UTC round-trip text once the service returns, including when some customers
            // failed.
            _secureSettings.Set("google_last_sync_at", DateTime.UtcNow.ToString("O"));

            SyncStatus = $"同期完了 ✓ 新規追加:{result.Added}件  更新:{result.Updated}件  失敗:{result.Failed}件";
            // The busy overlay is cleared before the error dialog so the dialog is not covered.
            // The finally block clears it again for every other exit.
            _navigationService.SetContactSyncBusy(false);

            if (result.Errors.Count > 0)
            {
                // At most five errors are listed. For example, 8 errors show five lines followed
                // by "…他 3 件".
                var preview = string.Join("\n", result.Errors.Take(5));
                var extra = result.Errors.Count > 5 ? $"\n…他 {result.Errors.Count - 5} 件" : "";
                await _dialogService.WarnAsync($"失敗した顧客 ({result.Failed} 件):\n\n{preview}{extra}", "Googleコンタクト同期 — エラー詳細");
            }
        }
        catch (Exception ex)
        {
            SyncStatus = "同期エラー: " + ex.Message;
        }
        finally
        {
            IsSyncing = false;
            _navigationService.SetContactSyncBusy(false);
        }
    }

    [RelayCommand]
    private Task SyncToAppleContacts() => RunAppleSync(forceAll: false);

    [RelayCommand]
    private Task ForceFullSyncToAppleContacts() => RunAppleSync(forceAll: true);

    /// <summary>
    /// Same sequence as RunGoogleSync, using the iCloud service, the "apple_last_sync_at" setting,
    /// and AppleContactHref to mark customers already pushed.
    /// </summary>
    private async Task RunAppleSync(bool forceAll)
    {
        IsSyncMenuOpen = false;
        if (!CanUseAppleSync)
        {
            await ShowUpgradeNoticeAsync("Apple連絡先同期");
            return;
        }

        if (forceAll)
        {
            if (!await _dialogService.ConfirmAsync(
                "前回同期日時を無視して、全顧客の連絡先を iCloud に全件同期します。\nよろしいですか？",
                "全件同期の確認",
                DialogIcon.Question))
                return;
        }

        if (!_appleContactsService.IsAuthenticated)
        {
            SyncStatus = "先に設定画面でApple IDを連携してください";
            return;
        }

        IsSyncing = true;
        SyncStatus = "同期対象を取得中...";
        _navigationService.SetContactSyncBusy(true, "同期対象を取得中...");

        try
        {
            // 一覧（_cachedCustomers）はページ単位なので、専用クエリで全件取る。
            using var scope = _serviceProvider.CreateScope();
            var customers = (await scope.ServiceProvider.GetRequiredService<Core.Interfaces.ICustomerRepository>()
                .GetAllForContactSyncAsync()).ToList();

            IReadOnlyList<Customer> targets;
            if (forceAll)
            {
                targets = customers;
            }
            else
            {
                var lastSyncAtStr = _secureSettings.Get("apple_last_sync_at");
                DateTime? lastSyncAt = DateTime.TryParse(lastSyncAtStr, null,
                    System.Globalization.DateTimeStyles.RoundtripKind, out var parsed)
                    ? parsed : null;

                if (lastSyncAt == null)
                {
                    targets = customers;
                }
                else
                {
                    // A null AppleContactHref marks a customer never pushed to iCloud, so that
                    // customer is included whatever its timestamps.
                    targets = customers
                        .Where(c => c.AppleContactHref == null ||
                                    (c.UpdatedAt ?? c.CreatedAt) > lastSyncAt.Value)
                        .ToList();
                }
            }

            if (!targets.Any())
            {
                SyncStatus = "前回の同期以降、更新された顧客はいません。";
                return;
            }

            if (!forceAll && !await ConfirmLargeDifferentialSyncAsync(targets.Count, customers.Count, "iCloud"))
            {
                SyncStatus = "同期をキャンセルしました。";
                return;
            }

            SyncStatus = $"iCloud に同期中... (対象: {targets.Count} 件)";
            _navigationService.SetContactSyncBusy(true, $"iCloud に同期中...（対象: {targets.Count} 件）",
                0, targets.Count);
            var progress = new Progress<(int current, int total)>(ReportContactSyncProgress);
            var result = await _appleContactsService.SyncCustomersAsync(targets, progress);

            _secureSettings.Set("apple_last_sync_at", DateTime.UtcNow.ToString("O"));

            SyncStatus = $"同期完了 ✓ 新規追加:{result.Added}件  更新:{result.Updated}件  失敗:{result.Failed}件";
            _navigationService.SetContactSyncBusy(false);

            if (result.Errors.Count > 0)
            {
                var preview = string.Join("\n", result.Errors.Take(5));
                var extra = result.Errors.Count > 5 ? $"\n…他 {result.Errors.Count - 5} 件" : "";
                await _dialogService.WarnAsync($"失敗した顧客 ({result.Failed} 件):\n\n{preview}{extra}", "iCloud連絡先同期 — エラー詳細");
            }
        }
        catch (Exception ex)
        {
            SyncStatus = "同期エラー: " + ex.Message;
        }
        finally
        {
            IsSyncing = false;
            _navigationService.SetContactSyncBusy(false);
        }
    }

    /// <summary>
    /// 連絡先同期の進捗をプログレスバーに出す。全件を送り終えた報告
    /// （current &gt;= total）で「保存しています…」に切り替える。
    /// </summary>
    private void ReportContactSyncProgress((int current, int total) p)
    {
        // Progress<T> delivers reports asynchronously, so a report can arrive after the finally
        // block has set IsSyncing to false. Such a report is dropped, so the final status text is
        // not overwritten.
        if (!IsSyncing) return;
        // The final report (for example, 120 of 120) switches the status to the saving message
        // while the service finishes. A total of 0 falls to the counting branch.
        if (p.total > 0 && p.current >= p.total)
        {
            SyncProgress = p.total;
            SyncTotal = p.total;
            var done = "保存しています。画面を閉じずにそのままお待ちください…";
            SyncStatus = done;
            _navigationService.SetContactSyncBusy(true, done);
        }
        else
        {
            SyncProgress = p.current;
            SyncTotal = p.total;
            SyncStatus = $"同期中 {p.current} / {p.total} 件…";
            _navigationService.SetContactSyncBusy(true, $"同期中 {p.current} / {p.total} 件…", p.current, p.total);
        }
    }

    /// <summary>
    /// 差分同期の対象が多い（10 件以上かつ全体の 8 割以上）ときに続行を確認する。
    /// 続行してよければ true。
    /// </summary>
    private async Task<bool> ConfirmLargeDifferentialSyncAsync(int targetCount, int totalCount, string providerName)
    {
        // Asks only when at least 10 customers are selected and they make up at least 80% of all
        // customers. For example, 9 of 10 continues without asking, 50 of 60 asks (50 ≥ 48), and
        // 40 of 100 continues (40 < 80).
        if (targetCount < 10 || targetCount < totalCount * 0.8)
            return true;

        return await _dialogService.ConfirmAsync(
            $"「更新分だけ同期」ですが、対象が {targetCount} 件（全 {totalCount} 件中）と多くなっています。\n" +
            "初回の同期や、読み仮名・写真の一括変更のあとは対象が多くなることがあります。\n\n" +
            $"このまま {providerName} への同期を続けますか？",
            "同期対象の確認",
            DialogIcon.Question);
    }

    /// <summary>
    /// planName defaults to "Solo"; every caller in this class uses the default.
    /// </summary>
    private Task ShowUpgradeNoticeAsync(string featureName, string planName = "Solo")
        => _dialogService.InfoAsync(
            $"この機能（{featureName}）は {planName} プラン以上でご利用いただけます。\n\n" +
            "設定画面の「ライセンス」からプランをアップグレードすると利用できます。",
            "アップグレードのご案内");

    /// <summary>
    /// Shown by the delete and export commands when the signed-in user is not an admin.
    /// </summary>
    private Task ShowAdminOnlyNoticeAsync(string featureName)
        => _dialogService.InfoAsync(
            $"この操作（{featureName}）は管理者のみ行えます。\n" +
            "必要な場合は管理者にご相談ください。",
            "権限がありません");
}
