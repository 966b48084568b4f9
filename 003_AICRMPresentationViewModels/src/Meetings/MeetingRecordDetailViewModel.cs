/*
 * Shows one meeting record row read-only and offers two ways out. Going back resolves the list
 * view model, starts its reload without awaiting it, and navigates at once. Opening the customer
 * instead awaits loading the customer detail by the row's CustomerId before navigating. Initialize
 * must supply the row first, or OpenCustomer does nothing.
 */
using AI_CRM.Presentation.Abstractions;
using AI_CRM.Presentation.ViewModels.Base;
using AI_CRM.Presentation.ViewModels.Customers;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;

namespace AI_CRM.Presentation.ViewModels.Meetings;

/// <summary>
/// 商談記録の詳細画面。行データを読み取り専用で表示するため更新処理を持たない。
/// </summary>
public partial class MeetingRecordDetailViewModel : ViewModelBase
{
    private readonly IServiceProvider _serviceProvider;
    private readonly INavigationService _navigationService;

    [ObservableProperty]
    private MeetingRecordListItemVm? _item;

    public MeetingRecordDetailViewModel(
        IServiceProvider serviceProvider,
        INavigationService navigationService)
    {
        _serviceProvider = serviceProvider;
        _navigationService = navigationService;
    }

    /// <summary>
    /// 呼び出し側から表示対象の行データを受け取る。
    /// </summary>
    public void Initialize(MeetingRecordListItemVm item)
    {
        Item = item;
    }

    [RelayCommand]
    private void GoBack()
    {
        var vm = (MeetingRecordListViewModel)_serviceProvider.GetService(typeof(MeetingRecordListViewModel))!;
        // The load is started but not awaited, so the list page appears immediately and fills in
        // when loading completes.
        _ = vm.LoadRecordsCommand.ExecuteAsync(null);
        _navigationService.NavigateTo(vm);
    }

    [RelayCommand]
    private async Task OpenCustomer()
    {
        // Without a row from Initialize there is no CustomerId, so the command does nothing.
        if (Item is null) return;
        var detailVm = (CustomerDetailViewModel)_serviceProvider.GetService(typeof(CustomerDetailViewModel))!;
        await detailVm.LoadAsync(Item.CustomerId);
        _navigationService.NavigateTo(detailVm);
    }
}
