/*
 * Loads the XAML layout; its controls get their data and commands through bindings.
 */
using Avalonia.Controls;

namespace AI_CRM.Desktop.Views.Settings;

public partial class AuditLogView : UserControl
{
    public AuditLogView()
    {
        InitializeComponent();
    }
}
