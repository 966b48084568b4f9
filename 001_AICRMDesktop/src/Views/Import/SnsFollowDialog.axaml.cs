/*
 * Code-behind for the follow-confirmation window: the select-all box copies its checked state onto
 * every row's IsSelected, and the buttons close the window with true for follow or false for skip.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using AI_CRM.Presentation.ViewModels.Import;

namespace AI_CRM.Desktop.Views.Import;

public partial class SnsFollowDialog : Window
{
    public SnsFollowDialog()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Chaining to this() builds the controls before the view model is bound.
    /// </summary>
    public SnsFollowDialog(SnsFollowViewModel viewModel) : this()
    {
        DataContext = viewModel;
    }

    private SnsFollowViewModel? Vm => DataContext as SnsFollowViewModel;

    private void SelectAllCheckBox_IsCheckedChanged(object? sender, RoutedEventArgs e)
    {
        if (Vm == null) return;
        // An indeterminate (null) state leaves the rows unchanged.
        if (SelectAllCheckBox.IsChecked is not bool selected) return;
        foreach (var item in Vm.Items)
        {
            item.IsSelected = selected;
        }
    }

    private void FollowButton_Click(object? sender, RoutedEventArgs e) => Close(true);
    private void SkipButton_Click(object? sender, RoutedEventArgs e) => Close(false);
}
