/*
 * Sets a CustomerDetailViewModel as the window's DataContext and closes the window with the given
 * result when the view model raises CloseRequested.
 */
using Avalonia.Controls;
using AI_CRM.Presentation.ViewModels.Customers;
using AI_CRM.Desktop.Views.Customers;

namespace AI_CRM.Desktop.Views.Customers;

public partial class CustomerDetailWindow : Window
{
    public CustomerDetailWindow()
    {
        InitializeComponent();
    }

    public CustomerDetailWindow(CustomerDetailViewModel viewModel) : this()
    {
        DataContext = viewModel;
        viewModel.CloseRequested += (result) =>
        {
            Close(result);
        };
    }
}
