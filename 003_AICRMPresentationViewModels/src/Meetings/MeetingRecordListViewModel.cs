/*
 * Drives the meeting-records screen. It loads all records into list items, lets one be selected
 * for preview, and switches into an inline editor for adding or editing. Editor state lives in the
 * Editing properties and SelectedCustomer: BeginAddRecord or EditRecord fills them and sets
 * IsEditing, then SaveRecord writes through the repository, leaves editing and reloads the list.
 * Customers are fetched once, cached, and narrowed into FilteredCustomers as the filter text
 * changes. Computed flags such as ShowPreview and EditorTitle are raised by hand from the change
 * hooks of the fields they read.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using AI_CRM.Core.Interfaces;
using AI_CRM.Core.Domain.Entities;
using AI_CRM.Presentation.Abstractions;
using AI_CRM.Presentation.ViewModels.Base;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace AI_CRM.Presentation.ViewModels.Meetings;

public partial class MeetingRecordListViewModel : ViewModelBase
{
    private readonly IMeetingRecordRepository _meetingRecordRepository;
    private readonly ICustomerRepository _customerRepository;
    private readonly System.IServiceProvider _serviceProvider;
    private readonly IDialogService _dialogService;
    private readonly INavigationService _navigationService;

    /// <summary>
    /// Replaced wholesale on each load rather than mutated, so bindings receive a new collection.
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<MeetingRecordListItemVm> _records = [];

    [ObservableProperty]
    private MeetingRecordListItemVm? _selectedRecord;

    [ObservableProperty]
    private bool _isEditing;

    /// <summary>
    /// Null means a new record is being written; a value is the Id of the record being edited. It
    /// drives EditorTitle and whether the customer can be changed.
    /// </summary>
    [ObservableProperty]
    private int? _editingRecordId;

    /// <summary>
    /// Notifies SaveRecordCommand so its enabled state follows CanSaveRecord as the title is typed.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SaveRecordCommand))]
    private string _editingTitle = string.Empty;

    [ObservableProperty]
    private DateTime _editingMeetingAt = DateTime.Today;

    [ObservableProperty]
    private string _editingMarkdownBody = string.Empty;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SaveRecordCommand))]
    private MeetingCustomerPickItem? _selectedCustomer;

    [ObservableProperty]
    private string _customerFilterText = string.Empty;

    [ObservableProperty]
    private ObservableCollection<MeetingCustomerPickItem> _filteredCustomers = [];

    /// <summary>
    /// Filled by EnsureCustomersLoadedAsync; every filter result is built from this list.
    /// </summary>
    private List<MeetingCustomerPickItem> _allCustomers = [];

    /// <summary>
    /// The customer is fixed while an existing record is edited and selectable only for new ones.
    /// </summary>
    public bool IsCustomerPickerEnabled => !EditingRecordId.HasValue;

    public string EditorTitle => EditingRecordId.HasValue ? "記録の編集" : "＋ 新しい記録";

    /// <summary>
    /// Both flags are false while IsEditing is true; otherwise exactly one of them is true,
    /// depending on whether a record is selected.
    /// </summary>
    public bool ShowPreview => !IsEditing && SelectedRecord != null;
    public bool ShowPlaceholder => !IsEditing && SelectedRecord == null;

    public MeetingRecordListViewModel(
        IMeetingRecordRepository meetingRecordRepository,
        ICustomerRepository customerRepository,
        System.IServiceProvider serviceProvider,
        IDialogService dialogService,
        INavigationService navigationService)
    {
        _meetingRecordRepository = meetingRecordRepository;
        _customerRepository = customerRepository;
        _serviceProvider = serviceProvider;
        _dialogService = dialogService;
        _navigationService = navigationService;
    }

    [RelayCommand]
    private async Task LoadRecords()
    {
        // IsBusy is cleared in finally so a failed fetch does not leave the screen busy.
        IsBusy = true;
        try
        {
            var list = await _meetingRecordRepository.GetAllAsync();
            Records = new ObservableCollection<MeetingRecordListItemVm>(
                list.Select(m => new MeetingRecordListItemVm
                {
                    Id = m.Id,
                    CustomerId = m.CustomerId,
                    CustomerName = m.Customer?.Name ?? string.Empty,
                    Company = m.Customer?.Company ?? string.Empty,
                    Title = m.Title,
                    MeetingAt = m.MeetingAt,
                    MarkdownBody = m.MarkdownBody
                }));
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private void OpenDetail(MeetingRecordListItemVm item)
    {
        // The cast assumes the detail view model is registered in the service provider.
        var detailVm = (MeetingRecordDetailViewModel)_serviceProvider.GetService(typeof(MeetingRecordDetailViewModel))!;
        detailVm.Initialize(item);
        _navigationService.NavigateTo(detailVm);
    }

    private async Task EnsureCustomersLoadedAsync()
    {
        // A non-empty cache is reused, but an empty customer list from the repository is fetched
        // again on the next call.
        if (_allCustomers.Count > 0)
            return;

        var customers = await _customerRepository.GetAllAsync();
        _allCustomers = customers
            .Select(c => new MeetingCustomerPickItem { Id = c.Id, Name = c.Name, Company = c.Company })
            .ToList();
    }

    [RelayCommand]
    private async Task BeginAddRecord()
    {
        await EnsureCustomersLoadedAsync();
        EditingRecordId = null;
        EditingMeetingAt = DateTime.Today;
        EditingTitle = string.Empty;
        EditingMarkdownBody = string.Empty;
        SelectedCustomer = null;
        CustomerFilterText = string.Empty;
        // The filter is cleared, so the picker starts with every customer.
        FilteredCustomers = new ObservableCollection<MeetingCustomerPickItem>(_allCustomers);
        IsEditing = true;
    }

    [RelayCommand]
    private async Task EditRecord(MeetingRecordListItemVm? item)
    {
        if (item is null) return;

        await EnsureCustomersLoadedAsync();
        EditingRecordId = item.Id;
        EditingMeetingAt = item.MeetingAt;
        EditingTitle = item.Title;
        EditingMarkdownBody = item.MarkdownBody;
        FilteredCustomers = new ObservableCollection<MeetingCustomerPickItem>(_allCustomers);
        SelectedCustomer = _allCustomers.FirstOrDefault(c => c.Id == item.CustomerId);
        // Setting the filter text runs OnCustomerFilterTextChanged, which re-filters the list by
        // the selected customer's Display text.
        CustomerFilterText = SelectedCustomer?.Display ?? string.Empty;
        IsEditing = true;
    }

    [RelayCommand(CanExecute = nameof(CanSaveRecord))]
    private async Task SaveRecord()
    {
        // SelectedCustomer is non-null in both branches because the command only runs when
        // CanSaveRecord holds.
        if (EditingRecordId is null)
        {
            var record = new MeetingRecord
            {
                CustomerId = SelectedCustomer!.Id,
                Title = EditingTitle,
                MeetingAt = EditingMeetingAt,
                MarkdownBody = EditingMarkdownBody
            };
            await _meetingRecordRepository.AddAsync(record);
        }
        else
        {
            var record = new MeetingRecord
            {
                Id = EditingRecordId.Value,
                CustomerId = SelectedCustomer!.Id,
                Title = EditingTitle,
                MeetingAt = EditingMeetingAt,
                MarkdownBody = EditingMarkdownBody
            };
            await _meetingRecordRepository.UpdateAsync(record);
        }

        // The Id is captured before leaving edit mode. For a new record it is null, so nothing is
        // reselected after the reload.
        var savedId = EditingRecordId;
        IsEditing = false;
        // The reload replaces Records, so the edited item is looked up again by Id in the fresh
        // list to reselect it.
        await LoadRecords();

        if (savedId.HasValue)
        {
            SelectedRecord = Records.FirstOrDefault(r => r.Id == savedId.Value);
        }
    }

    /// <summary>
    /// A title of only spaces still disables saving, even with a customer chosen.
    /// </summary>
    private bool CanSaveRecord() => SelectedCustomer is not null && !string.IsNullOrWhiteSpace(EditingTitle);

    /// <summary>
    /// ShowPreview and ShowPlaceholder are computed from SelectedRecord and IsEditing, so both
    /// hooks raise them by hand.
    /// </summary>
    partial void OnSelectedRecordChanged(MeetingRecordListItemVm? value)
    {
        OnPropertyChanged(nameof(ShowPreview));
        OnPropertyChanged(nameof(ShowPlaceholder));
    }

    partial void OnIsEditingChanged(bool value)
    {
        OnPropertyChanged(nameof(ShowPreview));
        OnPropertyChanged(nameof(ShowPlaceholder));
    }

    /// <summary>
    /// IsCustomerPickerEnabled and EditorTitle both depend on EditingRecordId.
    /// </summary>
    partial void OnEditingRecordIdChanged(int? value)
    {
        OnPropertyChanged(nameof(IsCustomerPickerEnabled));
        OnPropertyChanged(nameof(EditorTitle));
    }

    partial void OnCustomerFilterTextChanged(string value)
    {
        // Blank or whitespace-only text shows all customers.
        if (string.IsNullOrWhiteSpace(value))
        {
            FilteredCustomers = new ObservableCollection<MeetingCustomerPickItem>(_allCustomers);
            return;
        }
        // Case-insensitive substring match on name, company or the shown text (EditRecord filters
        // by Display); for example, "abc" matches a company "ABC Corp".
        var filtered = _allCustomers
            .Where(c => c.Name.Contains(value, System.StringComparison.OrdinalIgnoreCase) ||
                        c.Company.Contains(value, System.StringComparison.OrdinalIgnoreCase) ||
                        c.Display.Contains(value, System.StringComparison.OrdinalIgnoreCase));
        FilteredCustomers = new ObservableCollection<MeetingCustomerPickItem>(filtered);
    }

    [RelayCommand]
    private async Task DeleteRecord(MeetingRecordListItemVm? item)
    {
        if (item is null) return;

        var confirmed = await _dialogService.ConfirmAsync(
            $"記録「{item.Title}」を削除しますか？",
            "記録の削除確認",
            DialogIcon.Warning);
        // Declining the dialog leaves the record and the list untouched.
        if (!confirmed) return;

        // The list is reloaded from the repository afterwards rather than the item being removed
        // locally.
        await _meetingRecordRepository.DeleteAsync(item.Id);
        await LoadRecords();
    }

    [RelayCommand]
    private void CancelAddRecord()
    {
        // Ends both adding and editing without saving. The editor fields keep their values until
        // the next BeginAddRecord or EditRecord resets them.
        IsEditing = false;
    }
}
