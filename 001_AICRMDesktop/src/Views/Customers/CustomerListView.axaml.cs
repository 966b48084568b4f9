/*
 * Binds the customer list view model to a DataGrid. Whenever the data context, the customer list
 * or the sort settings change, the grid gets a freshly built, sorted collection view.
 * Column-setting changes show or hide columns by their header text. Header clicks are turned into
 * view-model sort requests, so ordering goes through the view model before the grid is rebuilt.
 * Row and cell events open details, write in-place segment and rank edits back to the row item,
 * grey out opted-out rows and clear filters.
 */
using AI_CRM.Core.Domain.Queries;
using AI_CRM.Desktop.Services;
using AI_CRM.Presentation.ViewModels.Customers;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;

namespace AI_CRM.Desktop.Views.Customers;

public partial class CustomerListView : UserControl
{
    private CustomerListViewModel? _vm;
    private CustomerListColumnSettings? _columnSettings;
    private IBrush? _mutedBrush;

    public CustomerListView()
    {
        InitializeComponent();

        CustomerDataGrid.Sorting += CustomerDataGrid_Sorting;
        CustomerDataGrid.LoadingRow += CustomerDataGrid_LoadingRow;
        // Registered with handledEventsToo set to true, so a double-tap still reaches this handler
        // after a cell or editor inside the grid has marked it handled.
        CustomerDataGrid.AddHandler(InputElement.DoubleTappedEvent, CustomerDataGrid_DoubleTapped, RoutingStrategies.Bubble, true);
        DataContextChanged += OnDataContextChanged;
    }

    /// <summary>
    /// Unsubscribes from the previous view model and settings before taking the new ones, so a
    /// replaced data context stops driving this view. The settings subscription follows the
    /// ColumnSettings instance read here; a later swap of that object is not tracked.
    /// </summary>
    private void OnDataContextChanged(object? sender, EventArgs e)
    {
        if (_vm is not null)
        {
            _vm.PropertyChanged -= OnViewModelPropertyChanged;
        }

        if (_columnSettings is not null)
        {
            _columnSettings.PropertyChanged -= OnColumnSettingsChanged;
        }

        _vm = DataContext as CustomerListViewModel;
        _columnSettings = _vm?.ColumnSettings;
        // A data context that is not a CustomerListViewModel leaves the grid's current items and
        // column visibility untouched.
        if (_vm is null)
        {
            return;
        }

        _vm.PropertyChanged += OnViewModelPropertyChanged;
        if (_columnSettings is not null)
        {
            _columnSettings.PropertyChanged += OnColumnSettingsChanged;
        }

        ApplyColumnVisibility();
        ApplyItems();
    }

    private void OnViewModelPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName is nameof(CustomerListViewModel.Customers)
            or nameof(CustomerListViewModel.SortColumn)
            or nameof(CustomerListViewModel.SortDescending))
        {
            ApplyItems();
        }
    }

    private void OnColumnSettingsChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        ApplyColumnVisibility();
    }

    /// <summary>
    /// Rebuilds the whole view on every call instead of re-sorting the old one, so a replaced
    /// Customers collection is picked up as well.
    /// </summary>
    private void ApplyItems()
    {
        if (_vm is null)
        {
            return;
        }

        var view = new DataGridCollectionView(_vm.Customers);
        var sortMemberPath = MapSortMemberPath(_vm.SortColumn);
        var sortDirection = _vm.SortDescending
            ? System.ComponentModel.ListSortDirection.Descending
            : System.ComponentModel.ListSortDirection.Ascending;

        // DeferRefresh batches the clear and the add, so the view refreshes once rather than after
        // each change.
        using (view.DeferRefresh())
        {
            view.SortDescriptions.Clear();
            view.SortDescriptions.Add(DataGridSortDescription.FromPath(
                sortMemberPath,
                sortDirection,
                NoReorderComparer.Instance));
        }

        // Leaves the new view with no current item, so the grid is not handed a preselected row.
        view.MoveCurrentToPosition(-1);
        CustomerDataGrid.ItemsSource = view;
    }

    private void CustomerDataGrid_Sorting(object? sender, DataGridColumnEventArgs e)
    {
        if (_vm is null)
        {
            return;
        }

        // For example, a header with SortMemberPath "Region" maps to CustomerSortColumn.Region and
        // is passed to ApplySort. If the view model then reports a SortColumn or SortDescending
        // change, ApplyItems rebuilds the view sorted on "Region".
        var column = MapSortColumn(e.Column.SortMemberPath);
        if (column is null)
        {
            // Columns with no mapping, or a null path, leave the event unhandled.
            return;
        }

        e.Handled = true; // 画面一覧の並び順は ViewModel クエリで決定する
        _vm.ApplySort(column.Value);
    }

    private void ApplyColumnVisibility()
    {
        if (_columnSettings is null)
        {
            return;
        }

        var settings = _columnSettings;
        foreach (var column in CustomerDataGrid.Columns)
        {
            // Matches on the header's text, so renaming a header in the markup silently detaches
            // it from its setting. Unlisted headers or a null header keep their current
            // visibility.
            column.IsVisible = column.Header?.ToString() switch
            {
                "氏名" => settings.ShowFullName,
                "姓" => settings.ShowLastName,
                "名" => settings.ShowFirstName,
                "会社名" => settings.ShowCompany,
                "役職" => settings.ShowTitle,
                "分類" => settings.ShowSegment,
                "地域" => settings.ShowRegion,
                "都道府県" => settings.ShowPrefecture,
                "市町村" => settings.ShowCity,
                "重要度" => settings.ShowRank,
                "電話" => settings.ShowPhone,
                "メール" => settings.ShowEmail,
                "最終接触日" => settings.ShowLastContactedAt,
                "取り込み日時" => settings.ShowCreatedAt,
                "タグ" => settings.ShowTags,
                _ => column.IsVisible,
            };
        }
    }

    private async void CustomerDataGrid_DoubleTapped(object? sender, TappedEventArgs e)
    {
        if (_vm is null)
        {
            return;
        }

        if (e.Source is not Visual visual)
        {
            return;
        }

        // Passing true lets the tapped element itself count as the cell. Taps on headers or empty
        // grid space find no cell and are ignored.
        var cell = visual.FindAncestorOfType<DataGridCell>(true);
        if (cell is null)
        {
            return;
        }

        // Opens the selected row, not necessarily the row under the pointer, so it relies on the
        // tap having selected that row first.
        if (CustomerDataGrid.SelectedItem is CustomerListItemVm item)
        {
            await _vm.OpenDetailCommand.ExecuteAsync(item);
        }
    }

    private async void DetailButton_Click(object? sender, RoutedEventArgs e)
    {
        if (_vm is null)
        {
            return;
        }

        // The row item comes from the button's own DataContext, so this works whether or not the
        // row is selected.
        if (sender is Control { DataContext: CustomerListItemVm item })
        {
            await _vm.OpenDetailCommand.ExecuteAsync(item);
        }
    }

    private void SegmentCellCombo_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (sender is not ComboBox combo || combo.DataContext is not CustomerListItemVm item)
        {
            return;
        }

        // SelectionChanged also fires when the binding sets the value as rows load or are reused.
        // This guard keeps those programmatic changes from being written back as edits.
        if (!IsUserDriven(combo))
        {
            return;
        }

        if (combo.SelectedItem is string value && value != item.SegmentValue)
        {
            item.SegmentValue = value;
        }
    }

    private void RankCellCombo_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (sender is not ComboBox combo || combo.DataContext is not CustomerListItemVm item)
        {
            return;
        }

        if (!IsUserDriven(combo))
        {
            return;
        }

        if (combo.SelectedItem is string value && value != item.RankValue)
        {
            item.RankValue = value;
        }
    }

    private static bool IsUserDriven(ComboBox combo)
    {
        // True while the drop-down is open or the combo or one of its children has focus, which is
        // when the user is interacting with it.
        return combo.IsDropDownOpen || combo.IsFocused || combo.IsKeyboardFocusWithin;
    }

    private void CustomerDataGrid_LoadingRow(object? sender, DataGridRowEventArgs e)
    {
        if (e.Row.DataContext is not CustomerListItemVm item)
        {
            return;
        }

        if (item.IsOptedOut)
        {
            // The resource lookup runs once and the brush is cached. If the resource is missing,
            // null is stored and the lookup is tried again on the next opted-out row.
            _mutedBrush ??= this.TryFindResource("Brush.Text.Muted", out var brush) ? brush as IBrush : null;
            if (_mutedBrush is not null)
            {
                e.Row.Foreground = _mutedBrush;
            }
        }
        else
        {
            // Rows are reused for other items, so a row muted earlier must drop its local
            // foreground and go back to the styled value.
            e.Row.ClearValue(TemplatedControl.ForegroundProperty);
        }
    }

    private void ClearSegmentFilter_Click(object? sender, RoutedEventArgs e)
    {
        if (_vm is not null)
        {
            _vm.SegmentFilter = null;
        }
    }

    private void ClearRegionHierarchy_Click(object? sender, RoutedEventArgs e)
    {
        if (_vm is not null)
        {
            // Clears all three levels of the region hierarchy, from area down to city.
            _vm.RegionAreaFilter = null;
            _vm.PrefectureFilter = null;
            _vm.CityFilter = null;
        }
    }

    // DataGrid のヘッダから送られる SortMemberPath（バインディングパス文字列）を、
    // ViewModel のクエリ句 (CustomerSortColumn) と対応させる。
    private static CustomerSortColumn? MapSortColumn(string? sortMemberPath)
    {
        return sortMemberPath switch
        {
            "FullName" => CustomerSortColumn.FullName,
            "Company" => CustomerSortColumn.Company,
            "Title" => CustomerSortColumn.Title,
            "SegmentValue" => CustomerSortColumn.Segment,
            "Region" => CustomerSortColumn.Region,
            "RankValue" => CustomerSortColumn.Rank,
            "LastContactedAt" => CustomerSortColumn.LastContactedAt,
            "CreatedAt" => CustomerSortColumn.CreatedAt,
            _ => null,
        };
    }

    private static string MapSortMemberPath(CustomerSortColumn column)
    {
        // Every value without its own arm, CustomerSortColumn.FullName among them, sorts on
        // "FullName".
        return column switch
        {
            CustomerSortColumn.Company => "Company",
            CustomerSortColumn.Title => "Title",
            CustomerSortColumn.Segment => "SegmentValue",
            CustomerSortColumn.Region => "Region",
            CustomerSortColumn.Rank => "RankValue",
            CustomerSortColumn.LastContactedAt => "LastContactedAt",
            CustomerSortColumn.CreatedAt => "CreatedAt",
            _ => "FullName",
        };
    }
}
