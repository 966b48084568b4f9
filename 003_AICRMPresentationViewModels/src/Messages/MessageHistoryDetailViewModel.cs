/*
 * Shows one send-history item and leads back to the list. The list screen resolves this view
 * model, calls Initialize with the chosen item and then navigates here. GoBack resolves the list
 * view model from the service provider, starts its reload and navigates to it.
 */
using AI_CRM.Presentation.Abstractions;
using AI_CRM.Presentation.ViewModels.Base;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System;

namespace AI_CRM.Presentation.ViewModels.Messages
{
    /// <summary>
    /// 送信履歴詳細ViewModel
    /// </summary>
    public partial class MessageHistoryDetailViewModel : ViewModelBase
    {
        private readonly IServiceProvider _serviceProvider;
        private readonly INavigationService _navigationService;

        /// <summary>
        /// 送信履歴アイテム
        /// </summary>
        [ObservableProperty]
        private MessageHistoryItemVm _item;
        /// <summary>
        /// 履歴一覧に戻る
        /// </summary>
        [RelayCommand]
        private void GoBack()
        {
            var viewModel = (MessageHistoryViewModel)_serviceProvider.GetService(typeof(MessageHistoryViewModel));

            // The reload is not awaited, so navigation happens while it runs and the list fills in
            // once LoadHistories replaces Histories.
            viewModel.LoadHistoriesCommand.ExecuteAsync(null);

            _navigationService.NavigateTo(viewModel);
        }

        /// <summary>
        /// コンストラクタ
        /// </summary>
        public MessageHistoryDetailViewModel(IServiceProvider serviceProvider,
            INavigationService navigationService)
        {
            _serviceProvider = serviceProvider;
            _navigationService = navigationService;
        }
        /// <summary>
        /// 初期化処理
        /// </summary>
        /// <param name="item">送信履歴アイテム</param>
        public void Initialize(MessageHistoryItemVm item)
        {
            Item = item;
        }
    }
}
