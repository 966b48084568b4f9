/*
 * Code-behind for the template list: offers the template types for the type filter, clears that
 * filter and reloads, and opens a template in the editor when one of its cells is double-tapped.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using AI_CRM.Core.Domain.Enums;
using AI_CRM.Presentation.ViewModels.Messages;

namespace AI_CRM.Desktop.Views.Messages;

/// <summary>定型文の一覧画面。</summary>
public partial class MessageTemplateListView : UserControl
{
    /// <summary>種類で絞り込むときの選択肢。</summary>
    public static IReadOnlyList<TemplateType> TemplateTypes { get; } = Enum.GetValues<TemplateType>();

    public MessageTemplateListView()
    {
        InitializeComponent();
        TemplateDataGrid.AddHandler(InputElement.DoubleTappedEvent, TemplateDataGrid_DoubleTapped,
            RoutingStrategies.Bubble, handledEventsToo: true);
    }

    private MessageTemplateListViewModel? Vm => DataContext as MessageTemplateListViewModel;

    private async void ShowAllButton_Click(object? sender, RoutedEventArgs e)
    {
        if (Vm is not { } vm)
            return;
        vm.FilterType = null;
        await vm.LoadTemplatesCommand.ExecuteAsync(null);
    }

    private async void TemplateDataGrid_DoubleTapped(object? sender, TappedEventArgs e)
    {
        if (e.Source is not Visual visual || visual.FindAncestorOfType<DataGridCell>(true) is null)
            return;
        if (Vm is { } vm && TemplateDataGrid.SelectedItem is MessageTemplateItemVm item)
            await vm.EditTemplateCommand.ExecuteAsync(item);
    }
}
