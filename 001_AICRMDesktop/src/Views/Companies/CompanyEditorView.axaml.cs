/*
 * Turns a double-tap on a data cell of the employee grid into the view model's customer-navigation
 * command for the selected row.
 */
using Avalonia.Controls;
using Avalonia.VisualTree;
using AI_CRM.Presentation.ViewModels.Companies;

namespace AI_CRM.Desktop.Views.Companies;

public partial class CompanyEditorView : UserControl
{
    public CompanyEditorView()
    {
        InitializeComponent();
        // handledEventsToo keeps this handler firing even after the grid marks the tap handled.
        EmployeeDataGrid.AddHandler(
            Avalonia.Input.InputElement.DoubleTappedEvent,
            EmployeeDataGrid_DoubleTapped,
            Avalonia.Interactivity.RoutingStrategies.Bubble,
            handledEventsToo: true);
    }

    private CompanyEditorViewModel? Vm => DataContext as CompanyEditorViewModel;

    private async void EmployeeDataGrid_DoubleTapped(
        object? sender, Avalonia.Input.TappedEventArgs e)
    {
        if (Vm is null) return;
        if (e.Source is not Avalonia.Visual visual) return;
        // Taps on headers or empty grid space have no cell ancestor and are ignored.
        if (visual.FindAncestorOfType<DataGridCell>(includeSelf: true) is null) return;
        if (EmployeeDataGrid.SelectedItem is CompanyCustomerItemVm item)
            await Vm.NavigateToCustomerCommand.ExecuteAsync(item);
    }
}
