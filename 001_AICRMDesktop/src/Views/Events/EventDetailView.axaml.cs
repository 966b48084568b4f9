/*
 * Only loads the markup layout; its fields, grid and buttons work through data bindings.
 */
using Avalonia.Controls;
namespace AI_CRM.Desktop.Views.Events
{
    public partial class EventDetailView : UserControl
    {
        public EventDetailView()
        {
            InitializeComponent();
        }
    }
}
