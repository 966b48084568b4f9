/*
 * Bindable event fields with change notification; Id and Label are plain properties and raise no
 * notification.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace AI_CRM.Presentation.ViewModels.Events;

public partial class EventVm : ObservableObject
{
    public int Id { get; set; }
    [ObservableProperty] private string _name = "";
    [ObservableProperty] private DateTime _eventDate = DateTime.Today;
    [ObservableProperty] private string _location = "";
    [ObservableProperty] private string _description = "";
    public string Label { get; set; } = "";
}
