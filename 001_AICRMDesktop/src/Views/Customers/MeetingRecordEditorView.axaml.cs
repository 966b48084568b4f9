/*
 * Code-behind that only loads the panel's XAML layout; fields and buttons bind to the data
 * context.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace AI_CRM.Desktop.Views.Customers;

public partial class MeetingRecordEditorView : UserControl
{
    public MeetingRecordEditorView()
    {
        InitializeComponent();
    }
}
