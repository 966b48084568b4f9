/*
 * Holds the form state for one company, used both to create and to edit a record. The list screen
 * prepares an instance with InitForCreate or an awaited LoadAsync before navigating to it. The
 * _editingId value set by those calls decides whether Save inserts a new Company or updates the
 * stored one. Save trims every field, writes through the company service and returns to the list.
 * Opening a linked customer passes a callback that shows this same instance again.
 */
using System.Collections.ObjectModel;
using AI_CRM.Core.Domain.Entities;
using AI_CRM.Core.Interfaces;
using AI_CRM.Presentation.Abstractions;
using AI_CRM.Presentation.ViewModels.Base;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
namespace AI_CRM.Presentation.ViewModels.Companies;

public partial class CompanyEditorViewModel : ViewModelBase
{
    private readonly ICompanyService _companyService;
    private readonly ICustomerRepository _customerRepository;
    private readonly IDialogService _dialogService;
    private readonly INavigationService _navigationService;

    /// <summary>
    /// Zero means create mode. Any other value is the Id of the company read by LoadAsync, and Save
    /// branches on it.
    /// </summary>
    private int _editingId;

    [ObservableProperty] private string _name = string.Empty;
    [ObservableProperty] private string _phoneNumber = string.Empty;
    [ObservableProperty] private string _address = string.Empty;
    [ObservableProperty] private string _website = string.Empty;
    [ObservableProperty] private string _industry = string.Empty;
    [ObservableProperty] private string _notes = string.Empty;

    /// <summary>
    /// Display-only list of customers already tied to the company. It is replaced as a whole rather
    /// than edited, so bindings see one property change.
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<CompanyCustomerItemVm> _linkedCustomers = new();

    public CompanyEditorViewModel(
        ICompanyService companyService,
        ICustomerRepository customerRepository,
        IDialogService dialogService,
        INavigationService navigationService)
    {
        _companyService = companyService;
        _customerRepository = customerRepository;
        _dialogService = dialogService;
        _navigationService = navigationService;
    }

    /// <summary>
    /// Clears every field and the linked list, so the form starts blank whatever this instance held
    /// before.
    /// </summary>
    public void InitForCreate()
    {
        _editingId = 0;
        Name = string.Empty;
        PhoneNumber = string.Empty;
        Address = string.Empty;
        Website = string.Empty;
        Industry = string.Empty;
        Notes = string.Empty;
        LinkedCustomers = new ObservableCollection<CompanyCustomerItemVm>();
    }

    /// <summary>
    /// Fills the form from the stored company, then queries customers by the same id. If the
    /// company lookup returns null, the method returns before changing any field.
    /// </summary>
    public async Task LoadAsync(int companyId)
    {
        Company? company = await _companyService.GetByIdAsync(companyId);
        if (company is null) return;

        _editingId = company.Id;
        Name = company.Name;
        PhoneNumber = company.PhoneNumber;
        Address = company.Address;
        Website = company.Website;
        Industry = company.Industry;
        Notes = company.Notes;

        // リンク済み顧客を表示
        var customers = await _customerRepository.GetByCompanyIdAsync(companyId);
        LinkedCustomers = new ObservableCollection<CompanyCustomerItemVm>(
            customers.Select(CompanyCustomerItemVm.FromEntity));
    }

    [RelayCommand]
    private async Task Save()
    {
        // Name is the only required field. Whitespace-only input such as "   " counts as empty and
        // is rejected before IsBusy is set.
        if (string.IsNullOrWhiteSpace(Name))
        {
            await _dialogService.WarnAsync("会社名は必須です。", "入力エラー");
            return;
        }

        IsBusy = true;
        try
        {
            if (_editingId == 0)
            {
                var company = new Company
                {
                    Name = Name.Trim(),
                    PhoneNumber = PhoneNumber.Trim(),
                    Address = Address.Trim(),
                    Website = Website.Trim(),
                    Industry = Industry.Trim(),
                    Notes = Notes.Trim()
                };
                await _companyService.CreateAsync(company);
            }
            else
            {
                // The entity is read again rather than built anew, so values this form does not
                // edit, such as UpdatedAt, come from the stored record.
                var company = await _companyService.GetByIdAsync(_editingId);
                if (company is not null)
                {
                    company.Name = Name.Trim();
                    company.PhoneNumber = PhoneNumber.Trim();
                    company.Address = Address.Trim();
                    company.Website = Website.Trim();
                    company.Industry = Industry.Trim();
                    company.Notes = Notes.Trim();
                    await _companyService.UpdateAsync(company);
                }
            }
            // Navigation runs only after the write completes. If the write throws, the catch shows
            // the message and the user stays on the form with their input intact.
            _navigationService.NavigateToCompanyList();
        }
        catch (Exception ex)
        {
            await _dialogService.ErrorAsync($"保存に失敗しました。\n\n{ex.Message}", "エラー");
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private void Cancel() => _navigationService.NavigateToCompanyList();

    [RelayCommand]
    private async Task NavigateToCustomer(CompanyCustomerItemVm? item)
    {
        // The callback re-shows this same instance rather than reloading, so the fields and linked
        // customers on screen are kept when the user comes back from the customer detail.
        if (item is null) return;
        // 顧客詳細から戻ったら会社編集画面へ戻る
        await _navigationService.NavigateToCustomerDetailAsync(
            item.Id,
            () => { _navigationService.NavigateTo(this); return; });
    }
}
