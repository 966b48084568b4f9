/*
 * Drives the company list screen. LoadCompanies chooses between listing all companies and
 * searching by keyword, then replaces Companies. Editor view models come from the service provider
 * and are prepared with InitForCreate or LoadAsync before NavigateTo, so the editor is filled when
 * it appears. LinkOrphanCompanies attaches unlinked customers to companies found or created from
 * their free-text names, then reloads the list. Delete asks for confirmation and removes only the
 * matching local row.
 */
using System.Collections.ObjectModel;
using AI_CRM.Core.Domain.Entities;
using AI_CRM.Core.Interfaces;
using AI_CRM.Core.Services;
using AI_CRM.Presentation.Abstractions;
using AI_CRM.Presentation.ViewModels.Base;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace AI_CRM.Presentation.ViewModels.Companies;

public partial class CompanyListViewModel : ViewModelBase
{
    private readonly ICompanyService _companyService;
    private readonly CustomerService _customerService;
    /// <summary>
    /// Used as a factory for CompanyEditorViewModel. Whether each call yields a new editor depends
    /// on how the container registers it.
    /// </summary>
    private readonly IServiceProvider _serviceProvider;
    private readonly IDialogService _dialogService;
    private readonly INavigationService _navigationService;

    [ObservableProperty] private ObservableCollection<CompanyItemVm> _companies = new();
    [ObservableProperty] private CompanyItemVm? _selectedCompany;
    [ObservableProperty] private string _searchKeyword = string.Empty;

    public CompanyListViewModel(
        ICompanyService companyService,
        CustomerService customerService,
        IServiceProvider serviceProvider,
        IDialogService dialogService,
        INavigationService navigationService)
    {
        _companyService = companyService;
        _customerService = customerService;
        _serviceProvider = serviceProvider;
        _dialogService = dialogService;
        _navigationService = navigationService;
    }

    [RelayCommand]
    public async Task LoadCompanies()
    {
        IsBusy = true;
        try
        {
            IEnumerable<Core.Domain.Entities.Company> items;
            // A blank or whitespace-only keyword lists every company. Any other keyword is passed
            // to SearchAsync untrimmed.
            if (string.IsNullOrWhiteSpace(SearchKeyword))
                items = await _companyService.GetAllAsync();
            else
                items = await _companyService.SearchAsync(SearchKeyword);

            Companies = new ObservableCollection<CompanyItemVm>(items.Select(CompanyItemVm.FromEntity));
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// テキスト会社名を持つ未リンク顧客をまとめて会社登録する
    /// </summary>
    [RelayCommand]
    private async Task LinkOrphanCompanies()
    {
        IsBusy = true;
        try
        {
            var all = await _customerService.GetAllCustomersAsync();
            // A customer qualifies only with a null CompanyId and a non-blank text name. For
            // example, CompanyId null with Company " Acme " qualifies, and CompanyId 5 does not.
            var orphanCustomers = all
                .Where(c => c.CompanyId is null && !string.IsNullOrWhiteSpace(c.Company))
                .ToList();

            if (orphanCustomers.Count == 0)
            {
                await _dialogService.InfoAsync(
                    "未登録のテキスト会社名はありませんでした。", "一括登録");
                return;
            }

            // Counts distinct company ids. With customers "Acme", "Acme " and "Beta", if the
            // service returns one Id for both Acme names, the dialog reports 3 customers and 2
            // companies.
            var linkedCompanyIds = new HashSet<int>();
            int linkedCustomers = 0;

            // Customers are saved one by one. If a call throws, the ones already updated stay
            // linked, the remaining ones are skipped, and the catch shows the error.
            foreach (var customer in orphanCustomers)
            {
                var company = await _companyService.GetOrCreateAsync(customer.Company.Trim());
                customer.CompanyId = company.Id;
                await _customerService.UpdateCustomerAsync(customer);
                linkedCompanyIds.Add(company.Id);
                linkedCustomers++;
            }

            await _dialogService.InfoAsync(
                $"{linkedCustomers} 件の顧客を会社一覧にリンクしました。\n（対象の会社: {linkedCompanyIds.Count} 社）",
                "一括登録");

            // This runs inside the try. LoadCompanies clears IsBusy in its own finally before this
            // method's finally clears it again.
            await LoadCompanies();
        }
        catch (Exception ex)
        {
            await _dialogService.ErrorAsync($"一括登録に失敗しました。\n\n{ex.Message}", "エラー");
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private void CreateCompany()
    {
        var editorVm = (CompanyEditorViewModel)_serviceProvider.GetService(typeof(CompanyEditorViewModel))!;
        editorVm.InitForCreate();
        _navigationService.NavigateTo(editorVm);
    }

    [RelayCommand]
    private async Task EditCompany(CompanyItemVm? item)
    {
        if (item is null) return;
        var editorVm = (CompanyEditorViewModel)_serviceProvider.GetService(typeof(CompanyEditorViewModel))!;
        // Awaited before navigation, so the editor shows the loaded values and linked customers on
        // arrival.
        await editorVm.LoadAsync(item.Id);
        _navigationService.NavigateTo(editorVm);
    }

    [RelayCommand]
    private async Task DeleteCompany(CompanyItemVm? item)
    {
        if (item is null) return;
        bool ok = await _dialogService.ConfirmAsync(
            $"「{item.Name}」を削除しますか？\n※この会社と紐付いている顧客の会社との関連が解除されます。",
            "会社削除の確認",
            DialogIcon.Warning);
        if (!ok) return;

        try
        {
            // After a successful delete, the row is removed locally with no reload. If DeleteAsync
            // throws, the list is left unchanged.
            await _companyService.DeleteAsync(item.Id);
            var row = Companies.FirstOrDefault(c => c.Id == item.Id);
            if (row is not null) Companies.Remove(row);
        }
        catch (Exception ex)
        {
            await _dialogService.ErrorAsync($"削除に失敗しました。\n\n{ex.Message}", "エラー");
        }
    }
}
