/*
 * Hosts the event picker layout; it sets no DataContext, so its bindings use the inherited one.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace AI_CRM.Desktop.Views.Import;

public partial class EventPickerView : UserControl
{
    public EventPickerView()
    {
        // Loads the XAML layout; without this the control stays empty.
        this.InitializeComponent();
    }
}
