/*
 * Editable meeting note with a title, Markdown body and meeting time, which starts at today's
 * midnight when new.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace AI_CRM.Presentation.ViewModels.Customers;

public partial class MeetingRecordVm : ObservableObject
{
    public int Id { get; set; }

    [ObservableProperty] private string _title = "";

    [ObservableProperty] private DateTime _meetingAt = DateTime.Today;

    [ObservableProperty] private string _markdownBody = "";
}
