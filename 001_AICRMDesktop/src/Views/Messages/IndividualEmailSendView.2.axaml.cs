/*
 * Forwards the segment and region clear-button clicks, which the markup wires as Click handlers,
 * to the view model's clear methods.
 */
using AI_CRM.Presentation.ViewModels.Messages;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace AI_CRM.Desktop.Views.Messages;

public partial class IndividualEmailSendView : UserControl
{
    private void ClearSegmentFilter_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        // Does nothing while DataContext is null or another type.
        if (DataContext is IndividualEmailSendViewModel vm) vm.ClearSegment();
    }
    private void ClearRegionHierarchy_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (DataContext is IndividualEmailSendViewModel vm) vm.ClearRegionHierarchy();
    }
}
