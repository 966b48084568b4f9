/*
 * INavigationService for the view models, handing every call to the main view model. The main
 * view model is fetched on first use, not in the constructor: its own constructor opens the
 * customer list, which already needs this service.
 */
using AI_CRM.Presentation.Abstractions;
using AI_CRM.Presentation.ViewModels;
using AI_CRM.Presentation.ViewModels.Base;
using Microsoft.Extensions.DependencyInjection;

namespace AI_CRM.Presentation.Services;

/// <summary>画面遷移を MainViewModel に委ねる。</summary>
public sealed class NavigationService : INavigationService
{
    private readonly Lazy<MainViewModel> _main;

    public NavigationService(IServiceProvider services)
    {
        _main = new Lazy<MainViewModel>(services.GetRequiredService<MainViewModel>);
    }

    public void NavigateTo(ViewModelBase viewModel) => _main.Value.NavigateTo(viewModel);
    public void NavigateBackToCustomerList() => _main.Value.NavigateBackToCustomerList();
    public void NavigateToCompanyList() => _main.Value.NavigateToCompanyList();
    public void NavigateToCompanyEditor(int companyId) => _main.Value.NavigateToCompanyEditor(companyId);
    public Task NavigateToCustomerDetailAsync(int customerId, Action? back) => _main.Value.NavigateToCustomerDetailAsync(customerId, back);
    public void NavigateToImportWizard() => _main.Value.NavigateToImportWizard();
    public void NavigateToImportedCustomers(int? eventId) => _main.Value.NavigateToImportedCustomers(eventId);
    public void NavigateToMessageTemplates() => _main.Value.NavigateToMessageTemplates();
    public void NavigateToScanSettings() => _main.Value.NavigateToScanSettings();
    public void SetContactSyncBusy(bool busy, string text = "", int progress = 0, int total = 0)
        => _main.Value.SetContactSyncBusy(busy, text, progress, total);
}
