/*
 * Lists all trade events with their participant counts and sends the user to the detail view.
 * LoadAsync rebuilds the whole Events collection from EventService. Opening an item or starting a
 * new event resolves an EventDetailViewModel from the service provider, starts its load with the
 * item's Id or 0, and navigates without waiting. Deletion asks for confirmation first, then
 * deletes through the service and drops the row locally.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using AI_CRM.Core.Services;
using AI_CRM.Presentation.Abstractions;
using AI_CRM.Presentation.ViewModels.Base;

namespace AI_CRM.Presentation.ViewModels.Events;

public partial class EventListItemVm : ObservableObject
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public DateTime EventDate { get; set; }
    public string Location { get; set; } = "";
    /// <summary>
    /// Count of customer-event links taken at load time; it is not refreshed afterwards.
    /// </summary>
    public int ParticipantCount { get; set; }
}

public partial class EventListViewModel : ViewModelBase
{
    private readonly EventService _eventService;
    private readonly IServiceProvider _serviceProvider;
    private readonly IDialogService _dialogService;
    private readonly INavigationService _navigationService;

    [ObservableProperty]
    private ObservableCollection<EventListItemVm> _events = new();

    public EventListViewModel(
        EventService eventService,
        IServiceProvider serviceProvider,
        IDialogService dialogService,
        INavigationService navigationService)
    {
        _eventService = eventService;
        _serviceProvider = serviceProvider;
        _dialogService = dialogService;
        _navigationService = navigationService;
    }

    public async Task LoadAsync()
    {
        IsBusy = true;
        try
        {
            var events = await _eventService.GetAllEventsAsync();
            Events = new ObservableCollection<EventListItemVm>(
                events.Select(e => new EventListItemVm
                {
                    Id = e.Id,
                    Name = e.Name,
                    EventDate = e.EventDate,
                    Location = e.Location,
                    ParticipantCount = e.CustomerEvents.Count
                }));
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private void OpenDetail(EventListItemVm item)
    {
        if (item is null) return;
        var detailVm = (EventDetailViewModel)_serviceProvider.GetService(typeof(EventDetailViewModel))!;
        // The load is not awaited, so the detail view may appear before its fields are filled.
        _ = detailVm.LoadAsync(item.Id);
        _navigationService.NavigateTo(detailVm);
    }

    [RelayCommand]
    private void NewEvent()
    {
        var detailVm = (EventDetailViewModel)_serviceProvider.GetService(typeof(EventDetailViewModel))!;
        // Id 0 makes the detail view start blank and create a new event on save.
        _ = detailVm.LoadAsync(0);
        _navigationService.NavigateTo(detailVm);
    }

    [RelayCommand]
    private async Task DeleteEvent(EventListItemVm item)
    {
        if (item is null) return;

        // The Japanese message warns that related participant data is deleted too; if the dialog
        // is cancelled, nothing changes.
        var confirmed = await _dialogService.ConfirmAsync(
            $"「{item.Name}」を削除しますか？\n\n関連する参加者データも削除されます。",
            "イベントの削除",
            DialogIcon.Warning);

        if (!confirmed) return;

        await _eventService.DeleteEventAsync(item.Id);
        // Removes the row in place instead of reloading the list, and only after the service call
        // returns.
        Events.Remove(item);
    }
}
