/*
 * Code-behind for the meeting-records screen: the preview's Markdown viewer resolves image paths
 * through MarkdownStorePathResolver, and double-tapping a row's cell opens that record's detail
 * page.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using AI_CRM.Desktop.Services;
using AI_CRM.Presentation.ViewModels.Meetings;

namespace AI_CRM.Desktop.Views.Meetings;

/// <summary>やりとりの記録の一覧画面（一覧・プレビュー・追加/編集）。</summary>
public partial class MeetingRecordListView : UserControl
{
    public MeetingRecordListView()
    {
        InitializeComponent();
        PreviewMarkdownViewer.Plugins.PathResolver = new MarkdownStorePathResolver();
        RecordDataGrid.AddHandler(InputElement.DoubleTappedEvent, RecordDataGrid_DoubleTapped,
            RoutingStrategies.Bubble, handledEventsToo: true);
    }

    private void RecordDataGrid_DoubleTapped(object? sender, TappedEventArgs e)
    {
        if (e.Source is not Visual visual || visual.FindAncestorOfType<DataGridCell>(true) is null)
            return;
        if (DataContext is MeetingRecordListViewModel vm && RecordDataGrid.SelectedItem is MeetingRecordListItemVm item)
            vm.OpenDetailCommand.Execute(item);
    }
}
