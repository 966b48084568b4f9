/*
 * Edits one trade event and shows who attended it. LoadAsync must run first: it records EventId,
 * where zero means a new event with blank fields, and otherwise fills the fields and participant
 * list from EventService. Save creates the event while EventId is still zero, or copies the fields
 * onto the fetched entity. Back returns to a freshly loaded event list.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using AI_CRM.Core.Domain.Entities;
using AI_CRM.Core.Services;
using AI_CRM.Presentation.Abstractions;
using AI_CRM.Presentation.ViewModels.Base;

namespace AI_CRM.Presentation.ViewModels.Events;

public partial class EventDetailViewModel : ViewModelBase
{
    private readonly EventService _eventService;
    private readonly IServiceProvider _serviceProvider;
    private readonly INavigationService _navigationService;

    public int EventId { get; private set; }

    [ObservableProperty]
    private string _name = "";

    [ObservableProperty]
    private DateTime _eventDate = DateTime.Today;

    [ObservableProperty]
    private string _location = "";

    [ObservableProperty]
    private string _description = "";

    [ObservableProperty]
    private ObservableCollection<ParticipantVm> _participants = new();

    public EventDetailViewModel(
        EventService eventService,
        IServiceProvider serviceProvider,
        INavigationService navigationService)
    {
        _eventService = eventService;
        _serviceProvider = serviceProvider;
        _navigationService = navigationService;
    }

    public async Task LoadAsync(int eventId)
    {
        EventId = eventId;
        // Id 0 resets every field, including a new empty participant list, so a reused instance
        // shows nothing left over; no service call is made.
        if (eventId == 0)
        {
            Name = "";
            EventDate = DateTime.Today;
            Location = "";
            Description = "";
            Participants = new ObservableCollection<ParticipantVm>();
            return;
        }

        IsBusy = true;
        try
        {
            var ev = await _eventService.GetEventByIdAsync(eventId);
            // An unknown id leaves the fields as they were, and the finally block still clears
            // IsBusy.
            if (ev is null) return;

            Name = ev.Name;
            EventDate = ev.EventDate;
            Location = ev.Location;
            Description = ev.Description;

            var participants = await _eventService.GetParticipantsAsync(eventId);

            // Assigning a new collection raises the Participants change notification, so the view
            // rebinds. MetAt comes from the customer's link to this event; a customer with no such
            // link shows the current UTC time.
            Participants = new ObservableCollection<ParticipantVm>(
                participants.Select(c => new ParticipantVm
                {
                    CustomerId = c.Id,
                    FullName = c.Name,
                    Company = c.Company,
                    MetAt = c.CustomerEvents
                        .FirstOrDefault(ce => ce.EventId == eventId)?.MetAt ?? DateTime.UtcNow
                }));
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task Save()
    {
        IsBusy = true;
        try
        {
            if (EventId == 0)
            {
                var newEvent = new AI_CRM.Core.Domain.Entities.Event
                {
                    Name        = Name,
                    EventDate   = EventDate,
                    Location    = Location,
                    Description = Description
                };
                var created = await _eventService.CreateEventAsync(newEvent);
                // Storing the new Id sends a second Save down the existing-event branch instead of
                // creating another event.
                EventId = created.Id;
            }
            else
            {
                var existing = await _eventService.GetEventByIdAsync(EventId);
                // If the event no longer exists, nothing is written.
                if (existing is null) return;
                existing.Name        = Name;
                existing.EventDate   = EventDate;
                existing.Location    = Location;
                existing.Description = Description;
                await _eventService.UpdateEventAsync(existing);
            }
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private void Back()
    {
        var listVm = (EventListViewModel)_serviceProvider.GetService(typeof(EventListViewModel))!;
        // The reload starts but is not awaited, so navigation happens at once and the list fills
        // when the load finishes.
        _ = listVm.LoadAsync();
        _navigationService.NavigateTo(listVm);
    }
}
