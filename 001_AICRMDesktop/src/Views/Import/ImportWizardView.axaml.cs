/*
 * Copies a user's choice in a candidate ComboBox into SelectedCandidate on the DuplicateCheckVm
 * found in that combo's DataContext. Selection events raised while the combo is neither open nor
 * focused are dropped, so only user gestures reach the view model.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using AI_CRM.Presentation.ViewModels.Customers;
using AI_CRM.Presentation.ViewModels.Import;

namespace AI_CRM.Desktop.Views.Import;

public partial class ImportWizardView : UserControl
{
    public ImportWizardView()
    {
        // Loads the view's markup, which creates its controls.
        InitializeComponent();
    }

    /// <summary>
    /// Wires SelectionChanged from each candidate ComboBox into the
    /// DuplicateCheckVm.SelectedCandidate property so the user's merge
    /// target is picked up without per-property bindings on the ComboBoxes.
    ///
    /// Filters out non-user-driven selection changes: repopulating the
    /// combo's ItemsSource resets SelectedItem to null, which would
    /// otherwise propagate back to DuplicateCheckVm.SelectedCandidate
    /// and wipe the user's pick.
    /// </summary>
    private void CandidateCombo_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        // Events from anything other than a ComboBox whose DataContext is a DuplicateCheckVm are
        // ignored.
        if (sender is not ComboBox combo ||
            combo.DataContext is not DuplicateCheckVm vm) return;

        if (!IsUserDriven(combo)) return;
        // A null or non-customer selection never overwrites the pick, and re-selecting the current
        // candidate skips a redundant property set.
        if (combo.SelectedItem is CustomerListItemVm candidate &&
            candidate != vm.SelectedCandidate)
        {
            vm.SelectedCandidate = candidate;
        }
    }

    /// <summary>
    /// True when the combo is open or has input focus — i.e. the current
    /// state came from a user gesture, not a programmatic source mutation.
    /// </summary>
    private static bool IsUserDriven(ComboBox combo) =>
        combo.IsDropDownOpen ||
        combo.IsFocused ||
        combo.IsKeyboardFocusWithin;
}
