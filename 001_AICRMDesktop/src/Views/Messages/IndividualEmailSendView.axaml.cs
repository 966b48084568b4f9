/*
 * Code-behind that routes recipient-grid double-taps and button clicks to the view model held in
 * DataContext. Each handler returns without acting when DataContext is not an
 * IndividualEmailSendViewModel. The grid swallows bring-into-view requests, so selecting or
 * focusing a row does not scroll it.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using AI_CRM.Presentation.ViewModels.Messages;

namespace AI_CRM.Desktop.Views.Messages;

public partial class IndividualEmailSendView : UserControl
{
    public IndividualEmailSendView()
    {
        InitializeComponent();
        // handledEventsToo is true so the handler still runs when a control inside the grid has
        // already marked the double-tap handled.
        RecipientGrid.AddHandler(
            InputElement.DoubleTappedEvent,
            RecipientGrid_DoubleTapped,
            RoutingStrategies.Bubble,
            true);
        // 수신자 그리드의 자동 스크롤(BringIntoView) 요청을 무시
        RecipientGrid.AddHandler(
            Control.RequestBringIntoViewEvent,
            (object? _, RequestBringIntoViewEventArgs e) => e.Handled = true,
            RoutingStrategies.Direct | RoutingStrategies.Bubble,
            handledEventsToo: false);
    }

    /// <summary>
    /// Read on every call, so a DataContext change takes effect immediately; it is null for any
    /// other DataContext type.
    /// </summary>
    private IndividualEmailSendViewModel? Vm => DataContext as IndividualEmailSendViewModel;

    /// <summary>
    /// The details open for the grid's SelectedItem, not for the tapped element's own item.
    /// </summary>
    private async void RecipientGrid_DoubleTapped(object? sender, TappedEventArgs e)
    {
        if (Vm is null)
            return;

        if (e.Source is not Visual visual)
            return;

        // Taps on headers or empty grid space have no DataGridCell ancestor and are ignored;
        // passing true counts the source element itself.
        if (visual.FindAncestorOfType<DataGridCell>(true) is null)
            return;

        // Double-clicking a row's checkbox only toggles it and does not open the details.
        if (visual.FindAncestorOfType<CheckBox>(true) is not null)
            return;

        if (RecipientGrid.SelectedItem is RecipientCheckItemVm row)
            await Vm.OpenRecipientDetailCommand.ExecuteAsync(row);
    }

    private void ClearSegmentFilter_Click(object? sender, RoutedEventArgs e)
    {
        if (Vm is not null)
            Vm.SegmentFilter = null;
    }

    private void ClearRegionHierarchy_Click(object? sender, RoutedEventArgs e)
    {
        if (Vm is null)
            return;
        // Clears every hierarchy level, not just the top one.
        Vm.RegionFilter = null;
        Vm.PrefectureFilter = null;
        Vm.CityFilter = null;
    }

    private void SelectGroupButton_Click(object? sender, RoutedEventArgs e)
    {
        if (Vm is null)
            return;
        // The group comes from the button's DataContext, which is the tag group item it belongs
        // to.
        if (sender is not Control { DataContext: TagFilterGroupVm group })
            return;
        Vm.SelectGroupCommand.Execute(group);
    }

    private void DeselectGroupButton_Click(object? sender, RoutedEventArgs e)
    {
        if (Vm is null)
            return;
        if (sender is not Control { DataContext: TagFilterGroupVm group })
            return;
        Vm.DeselectGroupCommand.Execute(group);
    }

    private void RemoveAttachmentButton_Click(object? sender, RoutedEventArgs e)
    {
        if (Vm is null)
            return;
        if (sender is not Control { DataContext: AttachmentItemVm file })
            return;
        Vm.RemoveAttachmentCommand.Execute(file);
    }
}
