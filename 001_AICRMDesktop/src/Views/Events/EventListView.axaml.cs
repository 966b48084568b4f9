/*
 * Connects the events grid to its view model and sends row actions to that view model's commands.
 * When the DataContext changes, the view unhooks the old view model, hooks the new one and
 * rebuilds the grid's items, and it rebuilds them again whenever Events changes. Double-clicking a
 * cell opens the selected row, while each row's buttons pass their own row's item to the open or
 * delete command.
 */
using System;
using System.Diagnostics;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using AI_CRM.Presentation.ViewModels.Events;

namespace AI_CRM.Desktop.Views.Events;

public partial class EventListView : UserControl
{
    private EventListViewModel? _vm;

    public EventListView()
    {
        InitializeComponent();

        // Registered with handledEventsToo so double-taps still arrive even if an inner element
        // has already marked them handled.
        EventDataGrid.AddHandler(
            InputElement.DoubleTappedEvent,
            EventDataGrid_DoubleTapped,
            RoutingStrategies.Bubble,
            handledEventsToo: true);

        // DataContextChanged をリッスンして VM を監視開始する
        DataContextChanged += OnDataContextChanged;
    }

    private void OnDataContextChanged(object? sender, EventArgs e)
    {
        // 前の VM の登録を解除
        if (_vm != null)
            _vm.PropertyChanged -= OnViewModelPropertyChanged;

        _vm = DataContext as EventListViewModel;
        if (_vm is null)
        {
            Debug.WriteLine("[BUG] EventListView: DataContext が EventListViewModel ではない");
            return;
        }

        // VM の Events が変わったときだけ ItemsSource を再設定
        _vm.PropertyChanged += OnViewModelPropertyChanged;

        ApplyItems();
    }

    private void OnViewModelPropertyChanged(object? sender,
        System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(EventListViewModel.Events))
            ApplyItems();
    }

    private void ApplyItems()
    {
        if (_vm is null) return;

        // Each call wraps the current Events in a new collection view, and position -1 leaves that
        // view with no current item.
        var collectionView = new Avalonia.Collections.DataGridCollectionView(_vm.Events);
        collectionView.MoveCurrentToPosition(-1);

        EventDataGrid.ItemsSource = collectionView;
    }

    private void EventDataGrid_DoubleTapped(object? sender, TappedEventArgs e)
    {
        if (_vm is null) return;

        if (e.Source is not Avalonia.Visual v) return;
        // Double-taps outside a cell, such as on headers or empty space, are ignored.
        if (v.FindAncestorOfType<DataGridCell>(includeSelf: true) is null) return;

        if (EventDataGrid.SelectedItem is EventListItemVm item)
            _vm.OpenDetailCommand.Execute(item);
    }

    // XAMLのコマンドバインディングがDataContext起点で失敗するため、
    // コードビハインドから直接呼び出す
    private void DetailButton_Click(object? sender, RoutedEventArgs e)
    {
        if (_vm is null) return;
        // The item comes from the button's own DataContext rather than from the grid selection, so
        // the row need not be selected first.
        if (sender is Control { DataContext: EventListItemVm item })
            _vm.OpenDetailCommand.Execute(item);
    }

    private async void DeleteButton_Click(object? sender, RoutedEventArgs e)
    {
        if (_vm is null) return;
        if (sender is Control { DataContext: EventListItemVm item })
            await _vm.DeleteEventCommand.ExecuteAsync(item);
    }
}
