/*
 * Routes each tag row's rename and delete button clicks to the view model's commands, passing
 * along the row's TagItemVm taken from the clicked button's DataContext.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using AI_CRM.Presentation.ViewModels.Settings;

namespace AI_CRM.Desktop.Views.Settings;

public partial class TagManagementView : UserControl
{
    public TagManagementView()
    {
        InitializeComponent();
    }

    private void RenameButton_Click(object? sender, RoutedEventArgs e)
    {
        // Inside the row template, the button inherits the row item as its DataContext, while the
        // control keeps the view model; the click does nothing unless both casts succeed.
        if (DataContext is TagManagementViewModel vm && sender is Button button && button.DataContext is TagItemVm item)
        {
            vm.StartRenameCommand.Execute(item);
        }
    }

    private void DeleteButton_Click(object? sender, RoutedEventArgs e)
    {
        if (DataContext is TagManagementViewModel vm && sender is Button button && button.DataContext is TagItemVm item)
        {
            vm.DeleteTagCommand.Execute(item);
        }
    }
}
