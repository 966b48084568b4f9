/*
 * Wraps the view model's server-sorted customer rows in a DataGridCollectionView and keeps the
 * grid in step with that view model. When DataContext changes, the view moves its PropertyChanged
 * subscription to the new view model, applies column visibility and items, then starts
 * InitializeAsync. Header clicks on mapped columns become ApplySort calls, and the resulting Items
 * change rebuilds the ItemsSource. Double-taps on cells and committed text edits are forwarded to
 * the view model.
 */
using System.Collections;
using System.ComponentModel;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.VisualTree;
using AI_CRM.Core.Domain.Queries;
using AI_CRM.Desktop.ViewModels.Spike;

namespace AI_CRM.Desktop.Views.Spike;

/// <summary>
/// DataGrid スパイク View。本番の CustomerListView に混ぜない専用画面。
/// - サーバー側ソート後のリストを ApplyItems で DataGridCollectionView に包んで ItemsSource に差し込む
/// - 列ソートは Sorting を横取りして ORDER BY 再検索を発火する（クライアントソートはしない）
/// - 列の表示/非表示は ViewModel の Show* プロパティに追従する
/// - 行ダブルクリックで詳細コマンド、セル編集のコミットを ViewModel へ通知する
/// </summary>
public partial class DataGridSpikeView : UserControl
{
    /// <summary>
    /// The view model currently subscribed to, kept so the next DataContext change can detach from
    /// it.
    /// </summary>
    private DataGridSpikeViewModel? _vm;

    public DataGridSpikeView()
    {
        InitializeComponent();

        SpikeDataGrid.Sorting += OnSorting;
        SpikeDataGrid.CellEditEnding += OnCellEditEnding;
        // The final true registers for handled events too, so double-taps reach this handler even
        // after a child control has marked them handled.
        SpikeDataGrid.AddHandler(InputElement.DoubleTappedEvent, OnGridDoubleTapped, Avalonia.Interactivity.RoutingStrategies.Bubble, true);
        DataContextChanged += OnDataContextChanged;
    }

    private void OnDataContextChanged(object? sender, System.EventArgs e)
    {
        // Detaching first stops a replaced view model's property changes from still driving this
        // view.
        if (_vm is not null) _vm.PropertyChanged -= OnViewModelPropertyChanged;

        _vm = DataContext as DataGridSpikeViewModel;
        if (_vm is null) return;

        _vm.PropertyChanged += OnViewModelPropertyChanged;
        ApplyColumnVisibility();
        ApplyItems();
        // Started without awaiting, so the handler returns before loading finishes; later Items
        // changes arrive through OnViewModelPropertyChanged.
        _ = _vm.InitializeAsync();
    }

    private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        switch (e.PropertyName)
        {
            case nameof(DataGridSpikeViewModel.Items):
                // サーバー側ソート（ApplySort）で Items が置き換わったときも ItemsSource を作り直す
                ApplyItems();
                break;
            case nameof(DataGridSpikeViewModel.ShowLastName):
            case nameof(DataGridSpikeViewModel.ShowFirstName):
            case nameof(DataGridSpikeViewModel.ShowCompany):
            case nameof(DataGridSpikeViewModel.ShowSegment):
            case nameof(DataGridSpikeViewModel.ShowEmail):
                ApplyColumnVisibility();
                break;
        }
    }

    private void OnSorting(object? sender, DataGridColumnEventArgs e)
    {
        if (_vm is null) return;

        var sortColumn = MapSortColumn(e.Column.SortMemberPath);
        if (sortColumn is null) return;

        // DataGrid の既定ソート（メモリ上の並び替え）を抑止して ORDER BY 再検索に切り替える
        e.Handled = true;
        _vm.ApplySort(sortColumn.Value);
    }

    private void ApplyItems()
    {
        if (_vm is null) return;

        // 並び順はサーバー側で確定済み。ヘッダーのソート表示だけを合わせるため、
        // 並び替えを行わない比較子で SortDescription を付けてから ItemsSource に渡す
        var view = new DataGridCollectionView(_vm.Items);
        // Example: SortColumn Company with SortDescending true gives a descending description on
        // "Company", so that header shows the descending marker while row order stays as received.
        var memberPath = MapSortMemberPath(_vm.SortColumn);
        var direction = _vm.SortDescending ? ListSortDirection.Descending : ListSortDirection.Ascending;
        // DeferRefresh makes the view refresh once, when the using block ends, rather than after
        // each change.
        using (view.DeferRefresh())
        {
            view.SortDescriptions.Clear();
            view.SortDescriptions.Add(DataGridSortDescription.FromPath(
                memberPath, direction, NoReorderComparer.Instance));
        }

        SpikeDataGrid.ItemsSource = view;
    }

    private void ApplyColumnVisibility()
    {
        if (_vm is null) return;

        // 列定義は XAML に宣言済みのため、Columns の再構築ではなく IsVisible を切り替える
        foreach (var col in SpikeDataGrid.Columns)
        {
            // A null header becomes an empty string and falls to the default arm, which leaves
            // that column's visibility unchanged; headers must match these strings exactly to be
            // toggled.
            var header = col.Header?.ToString() ?? string.Empty;
            col.IsVisible = header switch
            {
                "姓" => _vm.ShowLastName,
                "名" => _vm.ShowFirstName,
                "会社名" => _vm.ShowCompany,
                "セグメント" => _vm.ShowSegment,
                "メール" => _vm.ShowEmail,
                _ => col.IsVisible,
            };
        }
    }

    private void OnGridDoubleTapped(object? sender, TappedEventArgs e)
    {
        // セルの祖先をたどり、セル外の場所（ヘッダーなど）のダブルクリックではコマンドを発火しない
        var source = e.Source as Visual;
        var cell = source?.FindAncestorOfType<DataGridCell>(includeSelf: true);

        if (_vm is null || cell is null) return;
        // The command gets the grid's selected item, not the tapped cell's data; a selection of
        // any other type is ignored.
        if (SpikeDataGrid.SelectedItem is SpikeCustomerRow row)
            _vm.OpenDetailCommand.Execute(row);
    }

    private void OnCellEditEnding(object? sender, DataGridCellEditEndingEventArgs e)
    {
        // Cancelled edits are skipped, and only TextBox editors are reported, with null header or
        // text sent as empty strings.
        if (_vm is null || e.EditAction != DataGridEditAction.Commit) return;

        // コミット時の列見出しと入力文字列を ViewModel へ通知する
        if (e.EditingElement is TextBox tb)
            _vm.NotifyCellEditCommitted(e.Column.Header?.ToString() ?? string.Empty, tb.Text ?? string.Empty);
    }

    /// <summary>
    /// Maps the clicked column to the server sort key; LastName maps to FullName, and any other path
    /// yields null so no re-query happens.
    /// </summary>
    private static CustomerSortColumn? MapSortColumn(string? sortMemberPath) => sortMemberPath switch
    {
        nameof(SpikeCustomerRow.LastName) => CustomerSortColumn.FullName,
        nameof(SpikeCustomerRow.Company) => CustomerSortColumn.Company,
        nameof(SpikeCustomerRow.Segment) => CustomerSortColumn.Segment,
        _ => null, // FirstName / Email はスパイク範囲外（メモリ上の並び替えは抑止のみ）
    };

    /// <summary>
    /// Inverse of MapSortColumn for header display; FullName and any other value fall back to LastName.
    /// </summary>
    private static string MapSortMemberPath(CustomerSortColumn column) => column switch
    {
        CustomerSortColumn.Company => nameof(SpikeCustomerRow.Company),
        CustomerSortColumn.Segment => nameof(SpikeCustomerRow.Segment),
        _ => nameof(SpikeCustomerRow.LastName),
    };

    // 並び順は ORDER BY で確定済みのため、比較結果は常に 0（並び替えを起こさない）
    private sealed class NoReorderComparer : IComparer
    {
        /// <summary>
        /// One shared instance is enough because the comparer holds no state.
        /// </summary>
        public static readonly NoReorderComparer Instance = new();
        public int Compare(object? x, object? y) => 0;
    }
}
