/*
 * Builds the meeting detail view and has its notes viewer resolve image paths through
 * MarkdownStorePathResolver.
 */
using Avalonia.Controls;
using AI_CRM.Desktop.Services;
using Markdown.Avalonia.Utils;

namespace AI_CRM.Desktop.Views.Meetings;

public partial class MeetingRecordDetailView : UserControl
{
    public MeetingRecordDetailView()
    {
        InitializeComponent();
        // This must follow InitializeComponent, because BodyMarkdownViewer only exists once the
        // markup is loaded.
        BodyMarkdownViewer.Plugins.PathResolver = new MarkdownStorePathResolver();
    }
}
