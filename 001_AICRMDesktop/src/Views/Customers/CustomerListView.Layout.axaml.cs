/*
 * Builds the customer list screen entirely in code: a toolbar, a selection bar for bulk actions,
 * and a body split into a filter pane and a paged data grid. Every control binds by property or
 * command name to the inherited DataContext, so the view holds no data of its own and depends on
 * the view model exposing those names. InitializeComponent calls the Build methods in order. Each
 * Build method returns a finished subtree and registers the few controls other code reaches by
 * name. Theme values are read from resources by key through SetResource instead of being fixed in
 * the view.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;

namespace AI_CRM.Desktop.Views.Customers;

/// <summary>
/// 顧客一覧View
/// 2ペイン構成：左フィルタ | 右グリッド
/// </summary>
public partial class CustomerListView : UserControl
{
    /// <summary>
    /// The only controls kept as fields and registered in the name scope. The sync toggle, bulk
    /// segment combo and grid are assigned while the view is built, and every other control is
    /// reached only through bindings.
    /// </summary>
    internal ToggleButton SyncMenuToggle;
    internal ComboBox BulkSegmentComboBox;
    internal DataGrid CustomerDataGrid;

    /// <summary>
    /// The root rows are Auto, Auto and star, so the toolbar and the selection bar take their
    /// natural height and the body gets the rest. The body columns are Auto and star, so the filter
    /// pane's width comes from its own binding and the grid fills what is left.
    /// </summary>
    private void InitializeComponent()
    {
        var nameScope = new NameScope();

        var root = new Grid { RowDefinitions = new RowDefinitions("Auto,Auto,*") };
        SetResource(root, Panel.BackgroundProperty, "Brush.Background.App");
        Content = root;

        var toolbar = BuildToolbar(nameScope);
        Grid.SetRow(toolbar, 0);
        root.Children.Add(toolbar);

        var selectionBar = BuildSelectionBar(nameScope);
        Grid.SetRow(selectionBar, 1);
        root.Children.Add(selectionBar);

        var body = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*") };
        Grid.SetRow(body, 2);
        root.Children.Add(body);

        var filterPane = BuildFilterPane();
        Grid.SetColumn(filterPane, 0);
        body.Children.Add(filterPane);

        var gridPane = BuildGridPane(nameScope);
        Grid.SetColumn(gridPane, 1);
        body.Children.Add(gridPane);

        NameScope.SetNameScope(this, nameScope);
        nameScope.Complete();
    }

    // ツールバー：検索・登録・出力・同期・重複整理
    private Border BuildToolbar(NameScope nameScope)
    {
        // WrapPanel lets toolbar items flow onto a second line when the window is too narrow,
        // instead of being clipped.
        var panel = new WrapPanel { VerticalAlignment = VerticalAlignment.Center };
        var toolbar = new Border { Child = panel };
        toolbar.Classes.Add("toolbar");

        var title = new TextBlock
        {
            Text = "顧客一覧",
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(8, 0, 8, 0)
        };
        SetResource(title, TextBlock.FontSizeProperty, "Font.Size.H2");
        SetResource(title, TextBlock.FontWeightProperty, "Font.Weight.Semibold");
        SetResource(title, TextBlock.ForegroundProperty, "Brush.Text.Primary");
        panel.Children.Add(title);

        panel.Children.Add(CreateSeparator());

        var searchBox = new TextBox
        {
            Width = 200,
            VerticalContentAlignment = VerticalAlignment.Center,
            Padding = new Thickness(4, 2, 4, 2),
            Margin = new Thickness(4, 0, 4, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
        // Two-way, so typed text reaches SearchKeyword as the user types; the search itself runs
        // only through SearchCommand.
        searchBox.Bind(TextBox.TextProperty, new Binding("SearchKeyword") { Mode = BindingMode.TwoWay });
        panel.Children.Add(searchBox);

        panel.Children.Add(CreateToolbarButton("検索", "primary", "SearchCommand"));
        panel.Children.Add(CreateSeparator());
        panel.Children.Add(CreateToolbarButton("新規登録", "primary", "NewCustomerCommand"));
        panel.Children.Add(CreateToolbarButton("読み取り", "secondary", "ImportCommand"));
        panel.Children.Add(CreateSeparator());

        var csvButton = CreateToolbarButton("CSV出力", "secondary", "ExportToCsvCommand");
        // Export buttons show only while IsAdmin is true; when it is false the button is not in
        // the layout at all.
        csvButton.Bind(Visual.IsVisibleProperty, new Binding("IsAdmin"));
        panel.Children.Add(csvButton);

        var excelButton = CreateToolbarButton("Excel出力", "secondary", "ExportToExcelCommand");
        excelButton.Bind(Visual.IsVisibleProperty, new Binding("IsAdmin"));
        panel.Children.Add(excelButton);

        // 連絡先同期メニュー
        var syncHost = new Grid
        {
            Margin = new Thickness(4, 0, 4, 0),
            VerticalAlignment = VerticalAlignment.Center
        };

        // The toggle's IsChecked and the popup's IsOpen are both two-way bound to IsSyncMenuOpen,
        // which keeps them in step through the view model. Clicking the toggle opens the popup,
        // and a light-dismiss click outside writes false back and unchecks the toggle.
        SyncMenuToggle = new ToggleButton
        {
            Name = "SyncMenuToggle",
            Padding = new Thickness(8, 4, 8, 4)
        };
        // Registered before the scope is completed in InitializeComponent; registering after
        // completion is not allowed.
        nameScope.Register("SyncMenuToggle", SyncMenuToggle);
        SyncMenuToggle.Bind(ToggleButton.IsCheckedProperty, new Binding("IsSyncMenuOpen") { Mode = BindingMode.TwoWay });
        ToolTip.SetTip(SyncMenuToggle, "連絡先の同期メニューを開きます（誤操作防止のため、ここをクリックしても同期は始まりません）");
        var toggleContent = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        toggleContent.Children.Add(new TextBlock { Text = "連絡先を同期", VerticalAlignment = VerticalAlignment.Center });
        toggleContent.Children.Add(new TextBlock { Text = "▾", VerticalAlignment = VerticalAlignment.Center });
        // The toggle only opens the menu and is bound to no command, so the actual sync runs only
        // from the buttons inside the popup.
        SyncMenuToggle.Content = toggleContent;
        syncHost.Children.Add(SyncMenuToggle);

        var syncMenu = new StackPanel();
        syncMenu.Children.Add(CreateSyncHeader("Google 連絡先", new Thickness(6, 4, 6, 2)));
        // Each service gets a pair of commands: one for changed records only and one that forces a
        // full sync. All four buttons are disabled while IsSyncing is true.
        syncMenu.Children.Add(CreateSyncButton("更新分だけ同期", "SyncToGoogleContactsCommand"));
        syncMenu.Children.Add(CreateSyncButton("全件を同期", "ForceFullSyncToGoogleContactsCommand"));
        syncMenu.Children.Add(CreateSyncHeader("iCloud 連絡先", new Thickness(6, 8, 6, 2)));
        syncMenu.Children.Add(CreateSyncButton("更新分だけ同期", "SyncToAppleContactsCommand"));
        syncMenu.Children.Add(CreateSyncButton("全件を同期", "ForceFullSyncToAppleContactsCommand"));

        var syncMenuBorder = new Border
        {
            BorderThickness = new Thickness(1),
            BoxShadow = BoxShadows.Parse("0 2 8 0 #33000000"),
            Padding = new Thickness(4),
            MinWidth = 200,
            Child = syncMenu
        };
        SetResource(syncMenuBorder, Border.BackgroundProperty, "Brush.Surface.Raised");
        SetResource(syncMenuBorder, Border.BorderBrushProperty, "Brush.Border.Default");
        SetResource(syncMenuBorder, Border.CornerRadiusProperty, "Radius.Md");

        // Placed against the toggle's bottom-left edge. Because it sits in the same Grid cell as
        // the toggle, it takes no toolbar space of its own.
        var syncPopup = new Popup
        {
            IsLightDismissEnabled = true,
            PlacementTarget = SyncMenuToggle,
            Placement = PlacementMode.BottomEdgeAlignedLeft,
            Child = syncMenuBorder
        };
        syncPopup.Bind(Popup.IsOpenProperty, new Binding("IsSyncMenuOpen") { Mode = BindingMode.TwoWay });
        syncHost.Children.Add(syncPopup);
        panel.Children.Add(syncHost);

        var syncStatus = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(8, 0, 8, 0)
        };
        // SyncStatus is shown as plain text next to the sync menu, so progress and results appear
        // without the popup being open.
        syncStatus.Bind(TextBlock.TextProperty, new Binding("SyncStatus"));
        SetResource(syncStatus, TextBlock.ForegroundProperty, "Brush.Text.Secondary");
        panel.Children.Add(syncStatus);

        panel.Children.Add(CreateSeparator());
        panel.Children.Add(CreateToolbarButton("同じ人をまとめる", "secondary", "DetectDuplicatesCommand"));

        var autoMergeButton = CreateToolbarButton("自動でまとめる", "secondary", "AutoMergeCommand");
        // The tooltip says that only records whose full name and company name match exactly are
        // merged automatically. The looser duplicate review goes through DetectDuplicatesCommand.
        ToolTip.SetTip(autoMergeButton, "氏名と会社名が完全一致する重複顧客を自動的にマージします");
        panel.Children.Add(autoMergeButton);

        return toolbar;
    }

    // 選択中の一括操作バー
    private Border BuildSelectionBar(NameScope nameScope)
    {
        var panel = new WrapPanel { VerticalAlignment = VerticalAlignment.Center };
        var bar = new Border
        {
            BorderThickness = new Thickness(0, 0, 0, 1),
            Padding = new Thickness(8, 6, 8, 6),
            Child = panel
        };
        SetResource(bar, Border.BackgroundProperty, "Brush.Accent.Subtle");
        SetResource(bar, Border.BorderBrushProperty, "Brush.Border.Default");
        // The whole bar collapses when HasSelection is false, which pushes the body up into its
        // place.
        bar.Bind(Visual.IsVisibleProperty, new Binding("HasSelection"));

        var selectedCount = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 12, 0)
        };
        // StringFormat inserts the count into the label, so a SelectedCount of 3 shows as "3
        // 件選択中".
        selectedCount.Bind(TextBlock.TextProperty, new Binding("SelectedCount") { StringFormat = "{0} 件選択中" });
        SetResource(selectedCount, TextBlock.ForegroundProperty, "Brush.Accent.Default");
        panel.Children.Add(selectedCount);

        panel.Children.Add(CreateBulkButton("全選択 / 全解除", "secondary", "SelectAllCommand"));
        panel.Children.Add(CreateSeparator());

        // 分類
        panel.Children.Add(CreateBulkLabel("分類一括変更:"));
        BulkSegmentComboBox = new ComboBox
        {
            Name = "BulkSegmentComboBox",
            Width = 110,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 4, 0)
        };
        nameScope.Register("BulkSegmentComboBox", BulkSegmentComboBox);
        // The segment choice is stored only in this combo and never in the view model. The apply
        // button reads it directly, which is why this combo has a field and a registered name.
        BulkSegmentComboBox.Bind(ItemsControl.ItemsSourceProperty, new Binding("SegmentEditOptions"));
        panel.Children.Add(BulkSegmentComboBox);

        var applySegmentButton = CreateBulkButton("適用", "secondary", "BulkEditSegmentCommand");
        // The binding's Source is the combo itself, so the chosen segment is passed as the command
        // parameter when the button is clicked. When nothing is selected, the parameter is null.
        applySegmentButton.Bind(Button.CommandParameterProperty, new Binding("SelectedItem") { Source = BulkSegmentComboBox });
        panel.Children.Add(applySegmentButton);
        panel.Children.Add(CreateSeparator());

        // 重要度
        panel.Children.Add(CreateBulkLabel("重要度一括変更:"));
        // Rank and region differ from segment: their text is written two-way into BulkRank and
        // BulkRegion, and their apply commands take no parameter. Contains filtering suggests
        // options that match anywhere in the text, and typed text that is not in the list still
        // reaches the view model.
        var rankBox = new AutoCompleteBox
        {
            FilterMode = AutoCompleteFilterMode.Contains,
            Width = 90,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 4, 0)
        };
        rankBox.Bind(AutoCompleteBox.ItemsSourceProperty, new Binding("RankOptions"));
        rankBox.Bind(AutoCompleteBox.TextProperty, new Binding("BulkRank") { Mode = BindingMode.TwoWay });
        panel.Children.Add(rankBox);
        panel.Children.Add(CreateBulkButton("適用", "secondary", "BulkEditRankCommand"));
        panel.Children.Add(CreateSeparator());

        // 地域
        panel.Children.Add(CreateBulkLabel("地域一括変更:"));
        var regionBox = new AutoCompleteBox
        {
            FilterMode = AutoCompleteFilterMode.Contains,
            Watermark = "地域を選択",
            Width = 140,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 4, 0)
        };
        regionBox.Bind(AutoCompleteBox.ItemsSourceProperty, new Binding("RegionOptions"));
        regionBox.Bind(AutoCompleteBox.TextProperty, new Binding("BulkRegion") { Mode = BindingMode.TwoWay });
        panel.Children.Add(regionBox);
        panel.Children.Add(CreateBulkButton("適用", "secondary", "BulkEditRegionCommand"));
        panel.Children.Add(CreateSeparator());

        // タグ
        panel.Children.Add(CreateBulkLabel("タグ付与:"));
        // DisplayMemberBinding shows each tag's DisplayName, while SelectedBulkTag receives the
        // whole tag object for BulkAddTagCommand.
        var tagComboBox = new ComboBox
        {
            DisplayMemberBinding = new Binding("DisplayName"),
            Width = 130,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 4, 0)
        };
        tagComboBox.Bind(ItemsControl.ItemsSourceProperty, new Binding("AvailableTagsForBulk"));
        tagComboBox.Bind(SelectingItemsControl.SelectedItemProperty, new Binding("SelectedBulkTag") { Mode = BindingMode.TwoWay });
        panel.Children.Add(tagComboBox);
        panel.Children.Add(CreateBulkButton("付与", "secondary", "BulkAddTagCommand"));

        // The separator has its own IsAdmin binding so that no stray divider is left behind when
        // the delete button is hidden.
        var adminSeparator = CreateSeparator();
        adminSeparator.Bind(Visual.IsVisibleProperty, new Binding("IsAdmin"));
        panel.Children.Add(adminSeparator);

        // Uses the general factory rather than CreateBulkButton because it needs a left margin of
        // 8 instead of a right margin, which sets it apart from the tag controls.
        var deleteButton = CreateCommandButton("一括削除", "danger", "BulkDeleteCommand",
            new Thickness(8, 0, 0, 0), new Thickness(8, 4, 8, 4), VerticalAlignment.Center);
        deleteButton.Bind(Visual.IsVisibleProperty, new Binding("IsAdmin"));
        panel.Children.Add(deleteButton);

        return bar;
    }

    // 左ペイン：フィルタ
    private Border BuildFilterPane()
    {
        var layout = new Grid { RowDefinitions = new RowDefinitions("Auto,*") };
        var pane = new Border
        {
            BorderThickness = new Thickness(0, 0, 1, 0),
            Child = layout
        };
        // The width comes from FilterPanelWidth, so the view model decides how narrow the
        // collapsed pane becomes; the view only hides the filter content.
        pane.Bind(Layoutable.WidthProperty, new Binding("FilterPanelWidth"));
        SetResource(pane, Border.BackgroundProperty, "Brush.Surface.Sunken");
        SetResource(pane, Border.BorderBrushProperty, "Brush.Border.Default");

        var toggleButton = new Button
        {
            Padding = new Thickness(4, 2, 4, 2),
            Margin = new Thickness(4)
        };
        Grid.SetRow(toggleButton, 0);
        toggleButton.Bind(Button.CommandProperty, new Binding("ToggleFilterPanelCommand"));
        toggleButton.Classes.Add("ghost");
        var toggleContent = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
        var closeText = new TextBlock { Text = "◀ 閉じる" };
        // Only one of the two labels is visible at a time; the leading "!" in the path negates
        // IsFilterPanelOpen, so the button reads "閉じる" when the pane is open and "フィルタ" when it is
        // closed.
        closeText.Bind(Visual.IsVisibleProperty, new Binding("IsFilterPanelOpen"));
        toggleContent.Children.Add(closeText);
        var openText = new TextBlock { Text = "▶ フィルタ" };
        openText.Bind(Visual.IsVisibleProperty, new Binding("!IsFilterPanelOpen"));
        toggleContent.Children.Add(openText);
        toggleButton.Content = toggleContent;
        layout.Children.Add(toggleButton);

        var filters = new StackPanel { Margin = new Thickness(8) };
        var scrollViewer = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Content = filters
        };
        Grid.SetRow(scrollViewer, 1);
        // Hiding the ScrollViewer hides every filter at once and leaves only the toggle button in
        // row 0.
        scrollViewer.Bind(Visual.IsVisibleProperty, new Binding("IsFilterPanelOpen"));
        layout.Children.Add(scrollViewer);

        var heading = new TextBlock
        {
            Text = "フィルタ",
            Margin = new Thickness(0, 8, 0, 8)
        };
        SetResource(heading, TextBlock.FontWeightProperty, "Font.Weight.Semibold");
        SetResource(heading, TextBlock.ForegroundProperty, "Brush.Text.Primary");
        filters.Children.Add(heading);

        var mineOnly = new CheckBox
        {
            Content = "自分の担当のみ",
            Margin = new Thickness(0, 0, 0, 8)
        };
        mineOnly.Bind(ToggleButton.IsCheckedProperty, new Binding("MineOnly") { Mode = BindingMode.TwoWay });
        // Shown only when CanFilterMine is true; MineOnly keeps its value while the checkbox is
        // hidden.
        mineOnly.Bind(Visual.IsVisibleProperty, new Binding("CanFilterMine"));
        ToolTip.SetTip(mineOnly, "自分が担当になっているお客様だけを表示します");
        filters.Children.Add(mineOnly);

        // 分類
        var segmentHeader = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 0 };
        segmentHeader.Children.Add(CreateFilterLabel("分類"));
        segmentHeader.Children.Add(CreateHelpMark("お客様を種類ごとに分けて表示できます（例: 見込み客、既存客）"));
        filters.Children.Add(segmentHeader);

        var segmentComboBox = CreateFilterComboBox("SegmentOptions", "SegmentFilter", "分類で絞り込み");
        // Replaces the combo's default item display with the segment option template.
        segmentComboBox.ItemTemplate = CreateSegmentOptionTemplate();
        filters.Children.Add(segmentComboBox);

        var clearSegmentButton = CreateFilterClearButton("× 解除");
        clearSegmentButton.Click += ClearSegmentFilter_Click;
        // ObjectConverters.IsNotNull shows the clear button only while a segment filter is set.
        // The click goes to ClearSegmentFilter_Click rather than to a command.
        clearSegmentButton.Bind(Visual.IsVisibleProperty, new Binding("SegmentFilter") { Converter = ObjectConverters.IsNotNull });
        filters.Children.Add(clearSegmentButton);

        // 地域
        filters.Children.Add(CreateFilterLabel("地方"));
        // Region is filtered at three levels, area then prefecture then city, each bound to its
        // own options and filter property.
        filters.Children.Add(CreateFilterComboBox("RegionAreaOptions", "RegionAreaFilter", "地方で絞り込み"));
        filters.Children.Add(CreateFilterLabel("都道府県"));
        filters.Children.Add(CreateFilterComboBox("PrefectureOptions", "PrefectureFilter", "都道府県で絞り込み"));
        filters.Children.Add(CreateFilterLabel("市町村"));

        var cityBox = new AutoCompleteBox
        {
            FilterMode = AutoCompleteFilterMode.Contains,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Margin = new Thickness(0, 0, 0, 4)
        };
        cityBox.Bind(AutoCompleteBox.ItemsSourceProperty, new Binding("CityOptions"));
        // City uses free text with Contains suggestions, so CityFilter can hold text that is not
        // in CityOptions.
        cityBox.Bind(AutoCompleteBox.TextProperty, new Binding("CityFilter") { Mode = BindingMode.TwoWay });
        ToolTip.SetTip(cityBox, "市町村で絞り込み");
        filters.Children.Add(cityBox);

        var clearRegionButton = CreateFilterClearButton("× 地域解除");
        // Unlike the segment clear button, this one has no visibility binding and is always shown;
        // its click goes to ClearRegionHierarchy_Click.
        clearRegionButton.Click += ClearRegionHierarchy_Click;
        filters.Children.Add(clearRegionButton);

        // 重要度
        var rankHeader = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 0 };
        rankHeader.Children.Add(CreateFilterLabel("重要度"));
        rankHeader.Children.Add(CreateHelpMark("お客様の優先度で絞り込めます（例: A、B、C）"));
        filters.Children.Add(rankHeader);

        var rankBox = new TextBox
        {
            Margin = new Thickness(0, 0, 0, 8),
            Padding = new Thickness(4, 2, 4, 2)
        };
        // A plain TextBox with no option list; according to its tooltip, RankFilter is matched as
        // a substring, so "A" also matches values such as "大阪A".
        rankBox.Bind(TextBox.TextProperty, new Binding("RankFilter") { Mode = BindingMode.TwoWay });
        ToolTip.SetTip(rankBox, "例: A / 大阪A / 東京C — 部分一致で絞り込みます");
        filters.Children.Add(rankBox);

        // タグカテゴリ
        var tagCategories = new ItemsControl
        {
            Margin = new Thickness(0, 0, 0, 8),
            ItemTemplate = CreateTagCategoryFilterTemplate()
        };
        // One template instance is created per entry in TagCategoryFilters, so the number of tag
        // filter groups follows the data rather than the view.
        tagCategories.Bind(ItemsControl.ItemsSourceProperty, new Binding("TagCategoryFilters"));
        filters.Children.Add(tagCategories);

        // イベント
        filters.Children.Add(CreateFilterLabel("イベント"));
        // A null tip skips the fixed tooltip, because the next line binds the tooltip to the
        // selected event's DisplayName so that a long name cut off in the combo can still be read.
        var eventComboBox = CreateFilterComboBox("EventFilterOptions", "SelectedEventFilter", null);
        eventComboBox.Bind(ToolTip.TipProperty, new Binding("SelectedEventFilter.DisplayName"));
        eventComboBox.Margin = new Thickness(0, 0, 0, 8);
        eventComboBox.ItemTemplate = CreateEventFilterOptionTemplate();
        filters.Children.Add(eventComboBox);

        // ClearFilterCommand is left to reset the filters in the view model. This button sits at
        // the end of the filter list, inside the scroll area.
        filters.Children.Add(CreateCommandButton("クリア", "ghost", "ClearFilterCommand",
            new Thickness(0, 8, 0, 0), new Thickness(8, 4, 8, 4)));

        return pane;
    }

    // 右ペイン：一覧グリッドとページング
    private Grid BuildGridPane(NameScope nameScope)
    {
        var pane = new Grid { RowDefinitions = new RowDefinitions("*,Auto") };

        // Extended selection allows Ctrl and Shift multi-select. The grid itself is not read-only,
        // but CreateTextColumn marks every text column read-only, so only template cells can offer
        // input.
        CustomerDataGrid = new DataGrid
        {
            Name = "CustomerDataGrid",
            AutoGenerateColumns = false,
            IsReadOnly = false,
            SelectionMode = DataGridSelectionMode.Extended,
            CanUserReorderColumns = true,
            CanUserResizeColumns = true,
            CanUserSortColumns = true
        };
        Grid.SetRow(CustomerDataGrid, 0);
        nameScope.Register("CustomerDataGrid", CustomerDataGrid);

        var columns = CustomerDataGrid.Columns;
        // The selection and indicator columns pass no sort path and therefore cannot be sorted.
        columns.Add(CreateTemplateColumn("", new DataGridLength(34), CreateSelectionCellTemplate(), null));
        columns.Add(CreateTemplateColumn("", DataGridLength.Auto, CreateIndicatorCellTemplate(), null));
        columns.Add(CreateTemplateColumn("メール対象外", new DataGridLength(80), CreateEmailOptOutCellTemplate(), null));
        columns.Add(CreateTextColumn("氏名", "FullName", 120, "FullName"));

        var lastNameColumn = CreateTextColumn("姓", "LastName", 80, null);
        // Last and first name columns exist but start hidden; FullName is the visible and sortable
        // name column.
        lastNameColumn.IsVisible = false;
        columns.Add(lastNameColumn);

        var firstNameColumn = CreateTextColumn("名", "FirstName", 80, null);
        firstNameColumn.IsVisible = false;
        columns.Add(firstNameColumn);

        columns.Add(CreateTextColumn("会社名", "Company", 150, "Company"));
        columns.Add(CreateTextColumn("役職", "Title", 100, "Title"));
        // Template columns sort by a separate member, such as SegmentValue or RankValue, rather
        // than by what the template displays.
        columns.Add(CreateTemplateColumn("分類", new DataGridLength(90), CreateSegmentCellTemplate(), "SegmentValue"));
        columns.Add(CreateTemplateColumn("地域", new DataGridLength(110), CreateRegionCellTemplate(), "Region"));
        columns.Add(CreateTextColumn("都道府県", "Prefecture", 100, null));
        columns.Add(CreateTextColumn("市町村", "City", 110, null));
        columns.Add(CreateTemplateColumn("重要度", new DataGridLength(80), CreateRankCellTemplate(), "RankValue"));
        columns.Add(CreateTextColumn("電話", "PrimaryPhone", 120, null));
        columns.Add(CreateTextColumn("メール", "PrimaryEmail", 180, null));
        // The "yyyy/MM/dd" StringFormat shows only the date part of LastContactedAt.
        columns.Add(CreateTextColumn("最終接触日", "LastContactedAt", 100, "LastContactedAt", "yyyy/MM/dd"));
        // The column displays CreatedAtDisplay but sorts by CreatedAt, so ordering follows the
        // underlying value and not the formatted text.
        columns.Add(CreateTextColumn("取り込み日時", "CreatedAtDisplay", 130, "CreatedAt"));
        columns.Add(CreateTextColumn("業種", "IndustryTags", 120, null));
        columns.Add(CreateTextColumn("タグ", "Tags", 150, null));
        pane.Children.Add(CustomerDataGrid);

        var footerDock = new DockPanel();
        var footer = new Border
        {
            BorderThickness = new Thickness(0, 1, 0, 0),
            Padding = new Thickness(8, 6, 8, 6),
            Child = footerDock
        };
        Grid.SetRow(footer, 1);
        SetResource(footer, Border.BackgroundProperty, "Brush.Surface.Default");
        SetResource(footer, Border.BorderBrushProperty, "Brush.Border.Default");

        var pageSizePanel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Center
        };
        // The page size panel is docked right and added first, so the pager added after it becomes
        // the DockPanel's last child. The last child fills the remaining space, where the pager is
        // centered.
        DockPanel.SetDock(pageSizePanel, Dock.Right);
        var pageSizeLabel = new TextBlock
        {
            Text = "表示件数:",
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 6, 0)
        };
        SetResource(pageSizeLabel, TextBlock.ForegroundProperty, "Brush.Text.Secondary");
        pageSizePanel.Children.Add(pageSizeLabel);

        var pageSizeComboBox = new ComboBox
        {
            Width = 70,
            VerticalAlignment = VerticalAlignment.Center
        };
        pageSizeComboBox.Bind(ItemsControl.ItemsSourceProperty, new Binding("PageSizeOptions"));
        // SelectedItem is matched against the items from PageSizeOptions, so the combo shows a
        // selection only when PageSize equals one of those entries.
        pageSizeComboBox.Bind(SelectingItemsControl.SelectedItemProperty, new Binding("PageSize") { Mode = BindingMode.TwoWay });
        pageSizePanel.Children.Add(pageSizeComboBox);
        footerDock.Children.Add(pageSizePanel);

        var pager = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        pager.Children.Add(CreateCommandButton("◀ 前へ", "secondary", "PrevPageCommand",
            new Thickness(0, 0, 8, 0), new Thickness(10, 4, 10, 4)));

        var paginationLabel = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            FontSize = 13,
            Margin = new Thickness(0, 0, 8, 0)
        };
        // PaginationLabel is shown as given; the view computes no page numbers.
        paginationLabel.Bind(TextBlock.TextProperty, new Binding("PaginationLabel"));
        SetResource(paginationLabel, TextBlock.ForegroundProperty, "Brush.Text.Body");
        pager.Children.Add(paginationLabel);

        // default gives a zero margin because this is the last item in the pager.
        pager.Children.Add(CreateCommandButton("次へ ▶", "secondary", "NextPageCommand",
            default, new Thickness(10, 4, 10, 4)));
        footerDock.Children.Add(pager);

        pane.Children.Add(footer);
        return pane;
    }

    /// <summary>
    /// The key is looked up first through this control's own resource chain and then in the
    /// application's resources. The application lookup still finds theme values when the chain has
    /// no entry, such as before the view is attached to a window. When neither has the key, the
    /// property is left untouched. The value found is assigned once rather than tracked as a
    /// dynamic resource. Any method that uses this must be an instance method, which is why some
    /// factories below are not static.
    /// </summary>
    private void SetResource(AvaloniaObject target, AvaloniaProperty property, string key)
    {
        object value;
        if (this.TryFindResource(key, out value)
            || (Application.Current?.TryFindResource(key, out value) ?? false))
        {
            target.SetValue(property, value);
        }
    }

    private static Border CreateSeparator()
    {
        var separator = new Border();
        // The "vsep" style class alone gives the separator its look; the Border has no size or
        // color of its own.
        separator.Classes.Add("vsep");
        return separator;
    }

    /// <summary>
    /// The command is bound by name against the DataContext, so a misspelled command name leaves
    /// the button unbound instead of failing at build time. cssClass is added as an Avalonia style
    /// class.
    /// </summary>
    private static Button CreateCommandButton(string content, string cssClass, string command,
        Thickness margin, Thickness padding, VerticalAlignment verticalAlignment = VerticalAlignment.Stretch)
    {
        var button = new Button
        {
            Content = content,
            Margin = margin,
            Padding = padding,
            VerticalAlignment = verticalAlignment
        };
        button.Classes.Add(cssClass);
        button.Bind(Button.CommandProperty, new Binding(command));
        return button;
    }

    private static Button CreateToolbarButton(string content, string cssClass, string command)
    {
        // Toolbar buttons get equal horizontal margins and are centered vertically so they line up
        // with the search box and labels.
        return CreateCommandButton(content, cssClass, command,
            new Thickness(4, 0, 4, 0), new Thickness(8, 4, 8, 4), VerticalAlignment.Center);
    }

    private static Button CreateBulkButton(string content, string cssClass, string command)
    {
        // Bulk buttons have only a right margin, which separates each button from whatever follows
        // it.
        return CreateCommandButton(content, cssClass, command,
            new Thickness(0, 0, 8, 0), new Thickness(8, 4, 8, 4), VerticalAlignment.Center);
    }

    private TextBlock CreateBulkLabel(string text)
    {
        var label = new TextBlock
        {
            Text = text,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(8, 0, 8, 0)
        };
        // Uses the same secondary text brush as the sync headers so that labels read as
        // subordinate to inputs.
        SetResource(label, TextBlock.ForegroundProperty, "Brush.Text.Secondary");
        return label;
    }

    private TextBlock CreateSyncHeader(string text, Thickness margin)
    {
        var header = new TextBlock { Text = text, Margin = margin };
        SetResource(header, TextBlock.ForegroundProperty, "Brush.Text.Secondary");
        SetResource(header, TextBlock.FontWeightProperty, "Font.Weight.Semibold");
        return header;
    }

    /// <summary>
    /// Stretching the button with left-aligned content makes each menu entry span the popup's
    /// width, like a menu row. The "!IsSyncing" binding disables all entries together while a sync
    /// is running.
    /// </summary>
    private static Button CreateSyncButton(string content, string command)
    {
        var button = new Button
        {
            Content = content,
            HorizontalContentAlignment = HorizontalAlignment.Left,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Padding = new Thickness(8, 4, 8, 4)
        };
        button.Classes.Add("ghost");
        button.Bind(Button.CommandProperty, new Binding(command));
        button.Bind(InputElement.IsEnabledProperty, new Binding("!IsSyncing"));
        return button;
    }

    private static TextBlock CreateFilterLabel(string text)
    {
        return new TextBlock { Text = text, Margin = new Thickness(0, 4, 0, 2) };
    }

    /// <summary>
    /// The help cursor and the tooltip mark this glyph as hover help; it has no click behavior.
    /// </summary>
    private TextBlock CreateHelpMark(string tip)
    {
        var mark = new TextBlock
        {
            Text = "？",
            FontSize = 11,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(4, 4, 0, 2),
            Cursor = new Cursor(StandardCursorType.Help)
        };
        SetResource(mark, TextBlock.ForegroundProperty, "Brush.Primary.Default");
        ToolTip.SetTip(mark, tip);
        return mark;
    }

    /// <summary>
    /// Both bindings are by name on the DataContext. Selection is two-way, so clearing the filter
    /// in the view model also clears the combo.
    /// </summary>
    private static ComboBox CreateFilterComboBox(string itemsSource, string selectedItem, string tip)
    {
        var comboBox = new ComboBox
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Margin = new Thickness(0, 0, 0, 4)
        };
        comboBox.Classes.Add("filterCombo");
        comboBox.Bind(ItemsControl.ItemsSourceProperty, new Binding(itemsSource));
        comboBox.Bind(SelectingItemsControl.SelectedItemProperty, new Binding(selectedItem) { Mode = BindingMode.TwoWay });
        if (tip != null)
        {
            ToolTip.SetTip(comboBox, tip);
        }
        return comboBox;
    }

    /// <summary>
    /// Returns a button with no command or handler; callers attach a Click handler themselves.
    /// </summary>
    private static Button CreateFilterClearButton(string content)
    {
        var button = new Button
        {
            Content = content,
            HorizontalAlignment = HorizontalAlignment.Left,
            Padding = new Thickness(4, 2, 4, 2),
            Margin = new Thickness(0, 0, 0, 8),
            FontSize = 11
        };
        button.Classes.Add("ghost");
        return button;
    }

    /// <summary>
    /// Every text column is read-only. A null sortMemberPath turns sorting off entirely rather than
    /// falling back to the display path, and a null stringFormat leaves the bound value
    /// unformatted.
    /// </summary>
    private static DataGridTextColumn CreateTextColumn(string header, string path, double width,
        string sortMemberPath, string stringFormat = null)
    {
        var column = new DataGridTextColumn
        {
            Header = header,
            Binding = new Binding(path) { StringFormat = stringFormat },
            Width = new DataGridLength(width),
            IsReadOnly = true
        };
        if (sortMemberPath != null)
        {
            column.SortMemberPath = sortMemberPath;
        }
        else
        {
            column.CanUserSort = false;
        }
        return column;
    }

    /// <summary>
    /// Follows the same rule as CreateTextColumn: no sort path means the header cannot be clicked
    /// to sort. Editability is left to the cell template.
    /// </summary>
    private static DataGridTemplateColumn CreateTemplateColumn(string header, DataGridLength width,
        IDataTemplate cellTemplate, string sortMemberPath)
    {
        var column = new DataGridTemplateColumn
        {
            Header = header,
            Width = width,
            CellTemplate = cellTemplate
        };
        if (sortMemberPath != null)
        {
            column.SortMemberPath = sortMemberPath;
        }
        else
        {
            column.CanUserSort = false;
        }
        return column;
    }
}
