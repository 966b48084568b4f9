/*
 * Routes clicks from the member list's per-row action buttons to commands on TeamUsersViewModel,
 * passing along the row the clicked button belongs to. All three handlers share one pattern and do
 * nothing unless both the view's and the button's data contexts have the expected types.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;

namespace AI_CRM.Desktop.Views.Settings;

public partial class TeamUsersView : UserControl
{
    public TeamUsersView()
    {
        AvaloniaXamlLoader.Load(this);
    }

    private void ToggleRoleButton_Click(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not AI_CRM.Presentation.ViewModels.Settings.TeamUsersViewModel vm)
            return;
        // A button inside the grid's cell template inherits its row item as DataContext, so the
        // command receives the clicked row even when SelectedUser points elsewhere.
        if (sender is Button { DataContext: AI_CRM.Presentation.ViewModels.Settings.TeamUserRowVm row })
            vm.ToggleRoleCommand.Execute(row);
    }

    private void ResetPinButton_Click(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not AI_CRM.Presentation.ViewModels.Settings.TeamUsersViewModel vm)
            return;
        if (sender is Button { DataContext: AI_CRM.Presentation.ViewModels.Settings.TeamUserRowVm row })
            vm.ResetPinCommand.Execute(row);
    }

    private void DeactivateUserButton_Click(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not AI_CRM.Presentation.ViewModels.Settings.TeamUsersViewModel vm)
            return;
        if (sender is Button { DataContext: AI_CRM.Presentation.ViewModels.Settings.TeamUserRowVm row })
            vm.DeactivateUserCommand.Execute(row);
    }
}
