/*
 * Code-behind for the company list screen: it follows whichever CompanyListViewModel is the
 * DataContext and rebuilds the grid's items whenever that model's Companies property changes.
 * Double-taps on grid cells run the model's edit command for the selected company.
 */
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using AI_CRM.Presentation.ViewModels.Companies;
using System;
using System.ComponentModel;

namespace AI_CRM.Desktop.Views.Companies;

public partial class CompanyListView : UserControl
{
    /// <summary>
    /// Kept so the PropertyChanged handler can be detached when the DataContext is swapped.
    /// </summary>
    private CompanyListViewModel? _vm;

    public CompanyListView()
    {
        // Must run first, because it creates the named CompanyDataGrid used just below.
        InitializeComponent();
        // ダブルタップは1箇所(DataGrid)に集約して、編集ダイアログが複数開く不具合を防ぐ。
        CompanyDataGrid.AddHandler(InputElement.DoubleTappedEvent,
            CompanyDataGrid_DoubleTapped,
            RoutingStrategies.Bubble,
            handledEventsToo: true);
        DataContextChanged += OnDataContextChanged;
    }

    private void OnDataContextChanged(object? sender, EventArgs e)
    {
        // Detach from the previous model so its changes no longer rebuild this grid.
        if (_vm != null)
            _vm.PropertyChanged -= OnViewModelPropertyChanged;

        _vm = DataContext as CompanyListViewModel;
        if (_vm == null)
            return;

        _vm.PropertyChanged += OnViewModelPropertyChanged;
        ApplyItems();
    }

    private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(CompanyListViewModel.Companies))
        {
            ApplyItems();
        }
    }

    private void ApplyItems()
    {
        if (_vm == null) return;

        var view = new DataGridCollectionView(_vm.Companies);
        // Position -1 leaves no current row, so nothing is preselected.
        view.MoveCurrentToPosition(-1);
        CompanyDataGrid.ItemsSource = view;
    }

    private async void CompanyDataGrid_DoubleTapped(object? sender, TappedEventArgs e)
    {
        if (_vm == null) return;

        // ダブルタップ位置が DataGridCell 上であることを確認
        var element = e.Source as Visual;
        if (element == null) return;

        // Passing true also checks the element itself, so taps on headers or empty space stop
        // here.
        var cell = element.FindAncestorOfType<DataGridCell>(true);
        if (cell == null) return;

        // 選択行を取得
        if (CompanyDataGrid.SelectedItem is not CompanyItemVm company) return;

        // The edited row is SelectedItem, which the first tap of the double-tap has already set.
        await _vm.EditCompanyCommand.ExecuteAsync(company);
    }
}
