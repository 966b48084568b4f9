/*
 * Builds the send-history list screen and its row models. LoadHistories fetches stored sends from
 * the template repository, maps each record and its per-recipient results into
 * MessageHistoryItemVm and MessageSendDetailVm objects, and publishes them through Histories while
 * IsBusy is true. OpenDetail hands a chosen item to a resolved detail view model and navigates
 * there; the detail screen later resolves this type again and reruns LoadHistories. StatusText
 * turns Success and Failure into display labels and falls back to the enum name for any other
 * status.
 */
using AI_CRM.Core.Domain.Entities;
using AI_CRM.Core.Domain.Enums;
using AI_CRM.Core.Interfaces;
using AI_CRM.Presentation.Abstractions;
using AI_CRM.Presentation.ViewModels.Base;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;

namespace AI_CRM.Presentation.ViewModels.Messages
{
    /// <summary>
    /// 送信明細ビュー用VM
    /// </summary>
    public partial class MessageSendDetailVm : ObservableObject
    {
        [ObservableProperty]
        /// <summary>
        /// 受信者表示名
        /// </summary>
        private string _recipientName = string.Empty;
        [ObservableProperty]
        /// <summary>
        /// 受信者メールアドレス
        /// </summary>
        private string _recipientEmail = string.Empty;
        [ObservableProperty]
        /// <summary>
        /// 送信状況
        /// </summary>
        private DeliveryStatus _status;
        /// <summary>
        /// Unlike the other strings here it has no initializer, so it holds whatever the detail
        /// record carries, null included.
        /// </summary>
        [ObservableProperty]
        /// <summary>
        /// エラーメッセージ
        /// </summary>
        private string _errorMessage;
        /// <summary>
        /// 送信状況表示名
        /// </summary>
        public string StatusText => Status switch
        {
            DeliveryStatus.Sent => "成功",
            DeliveryStatus.Failed => "失敗",
            _ => Status.ToString()
        };
        [ObservableProperty]
        /// <summary>
        /// 送信日時
        /// </summary>
        private DateTime _sentAt;
    }

    /// <summary>
    /// 送信履歴アイテム
    /// </summary>
    public partial class MessageHistoryItemVm : ObservableObject
    {
        [ObservableProperty]
        private int _id;
        [ObservableProperty]
        /// <summary>
        /// テンプレート名
        /// </summary>
        private string _templateName = string.Empty;
        [ObservableProperty]
        /// <summary>
        /// 件名
        /// </summary>
        private string _subject = string.Empty;
        [ObservableProperty]
        /// <summary>
        /// 本文
        /// </summary>
        private string _body = string.Empty;
        /// <summary>
        /// LoadHistories copies the three counts from the history record rather than computing them
        /// from Details, so they need not match the number of detail rows.
        /// </summary>
        [ObservableProperty]
        /// <summary>
        /// 総受信者数
        /// </summary>
        private int _totalCount;
        [ObservableProperty]
        /// <summary>
        /// 成功数
        /// </summary>
        private int _successCount;
        [ObservableProperty]
        /// <summary>
        /// 失敗数
        /// </summary>
        private int _failureCount;
        [ObservableProperty]
        /// <summary>
        /// 送信日時
        /// </summary>
        private DateTime _sentAt;
        /// <summary>
        /// Starts empty; LoadHistories gives each item a new collection built from that record's
        /// details.
        /// </summary>
        [ObservableProperty]
        /// <summary>
        /// 送信明細
        /// </summary>
        ObservableCollection<MessageSendDetailVm> _details = new();
    }

    /// <summary>
    /// 送信履歴一覧ViewModel
    /// </summary>
    public partial class MessageHistoryViewModel : ViewModelBase
    {
        private readonly IMessageTemplateRepository _messageTemplateRepository;
        private readonly IServiceProvider _serviceProvider;
        private readonly INavigationService _navigationService;

        /// <summary>
        /// LoadHistories replaces the whole collection rather than editing it, so bindings see a
        /// single Histories change per load.
        /// </summary>
        [ObservableProperty]
        /// <summary>
        /// 送信履歴一覧
        /// </summary>
        private ObservableCollection<MessageHistoryItemVm> _histories = new();

        /// <summary>
        /// 一覧取得
        /// </summary>
        [RelayCommand]
        private async Task LoadHistories()
        {
            // The finally block resets IsBusy even when the repository call or the mapping throws,
            // and the exception still reaches the command's task.
            IsBusy = true;
            try
            {
                // Both arguments are fixed, so every load makes the same request and nothing here
                // fetches beyond what that call returns.
                var histories = await _messageTemplateRepository.GetSendHistoriesAsync(1, 200);
                // The collection constructor enumerates the Select at once, so all mapping,
                // including each nested details list, runs here inside the try rather than later
                // when the view reads it. For example, three histories with two recipients each
                // yield three items holding two detail rows apiece.
                Histories = new ObservableCollection<MessageHistoryItemVm>(
                    histories.Select(h => new MessageHistoryItemVm
                    {
                        Id = h.Id,
                        TemplateName = h.TemplateName,
                        Subject = h.Subject,
                        Body = h.Body,
                        TotalCount = h.TotalCount,
                        SuccessCount = h.SuccessCount,
                        FailureCount = h.FailureCount,
                        SentAt = h.SentAt.ToLocalTime(),
                        Details = new ObservableCollection<MessageSendDetailVm>(
                            h.Details.Select(d => new MessageSendDetailVm
                            {
                                RecipientName = d.RecipientName,
                                RecipientEmail = d.RecipientEmail,
                                Status = d.Status,
                                ErrorMessage = d.ErrorMessage,
                                SentAt = d.SentAt.ToLocalTime()
                            }))
                    }));
            }
            finally { IsBusy = false; }
        }

        /// <summary>
        /// The generated OpenDetailCommand takes the row's item as its parameter, and that same
        /// instance becomes the detail screen's Item.
        /// </summary>
        [RelayCommand]
        private void OpenDetail(MessageHistoryItemVm item)
        {
            var viewModel = (MessageHistoryDetailViewModel)_serviceProvider.GetService(typeof(MessageHistoryDetailViewModel));
            // Initialize must run before navigation so that the detail screen already has its Item
            // when it is shown.
            viewModel.Initialize(item);

            _navigationService.NavigateTo(viewModel);
        }

        /// <summary>
        /// コンストラクタ
        /// </summary>
        public MessageHistoryViewModel(
            IMessageTemplateRepository messageTemplateRepository,
            IServiceProvider serviceProvider,
            INavigationService navigationService)
        {
            _messageTemplateRepository = messageTemplateRepository;
            _serviceProvider = serviceProvider;
            _navigationService = navigationService;
        }
    }
}
