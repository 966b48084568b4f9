/*
 * One attendee row in the event detail view; plain properties, so later edits raise no
 * notification.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace AI_CRM.Presentation.ViewModels.Events;

public partial class ParticipantVm : ObservableObject
{
    public int CustomerId { get; set; }
    public string FullName { get; set; } = "";
    public string Company { get; set; } = "";
    public DateTime MetAt { get; set; }
}
