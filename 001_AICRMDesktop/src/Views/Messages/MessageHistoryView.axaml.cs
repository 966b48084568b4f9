/*
 * Code-behind for the send-history list: double-tapping a row's cell opens that send's details
 * through the view model's OpenDetailCommand.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using AI_CRM.Presentation.ViewModels.Messages;

namespace AI_CRM.Desktop.Views.Messages;

/// <summary>送信履歴の一覧画面。</summary>
public partial class MessageHistoryView : UserControl
{
    public MessageHistoryView()
    {
        InitializeComponent();
        HistoryDataGrid.AddHandler(InputElement.DoubleTappedEvent, HistoryDataGrid_DoubleTapped,
            RoutingStrategies.Bubble, handledEventsToo: true);
    }

    private void HistoryDataGrid_DoubleTapped(object? sender, TappedEventArgs e)
    {
        // Taps on headers or empty space have no cell and are ignored.
        if (e.Source is not Visual visual || visual.FindAncestorOfType<DataGridCell>(true) is null)
            return;
        if (DataContext is MessageHistoryViewModel vm && HistoryDataGrid.SelectedItem is MessageHistoryItemVm item)
            vm.OpenDetailCommand.Execute(item);
    }
}
