/*
 * Routes each row's button clicks to view-model commands: every handler takes the pair from the
 * clicked control's inherited DataContext and passes it as the command parameter.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using AI_CRM.Presentation.ViewModels.Customers;

namespace AI_CRM.Desktop.Views.Customers;

public partial class DuplicateMergeWindow : Window
{
    public DuplicateMergeWindow()
    {
        InitializeComponent();
    }

    public DuplicateMergeWindow(DuplicateMergeViewModel viewModel) : this()
    {
        DataContext = viewModel;
    }

    /// <summary>
    /// Null when DataContext is not a DuplicateMergeViewModel, as after the parameterless
    /// constructor; the clicks then do nothing.
    /// </summary>
    private DuplicateMergeViewModel? Vm => DataContext as DuplicateMergeViewModel;

    private void Merge_Click(object? sender, RoutedEventArgs e)
    {
        if (sender is Control c && c.DataContext is DuplicatePairVm pair) Vm?.MergeCommand.Execute(pair);
    }

    private void KeepSeparate_Click(object? sender, RoutedEventArgs e)
    {
        if (sender is Control c && c.DataContext is DuplicatePairVm pair) Vm?.KeepSeparateCommand.Execute(pair);
    }

    private void SwapKeep_Click(object? sender, RoutedEventArgs e)
    {
        // The keep buttons on both cards come here, so the command gets only the pair, not which
        // side was clicked.
        if (sender is Control c && c.DataContext is DuplicatePairVm pair) Vm?.SwapKeepCommand.Execute(pair);
    }

    private void CloseButton_Click(object? sender, RoutedEventArgs e) => Close();
}
