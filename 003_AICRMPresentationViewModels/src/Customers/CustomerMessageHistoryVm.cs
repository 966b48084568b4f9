/*
 * One row of a customer's message history: send time, subject, body, delivery status and error
 * text, each raising change notification for the view.
 */
using AI_CRM.Core.Domain.Enums;
using CommunityToolkit.Mvvm.ComponentModel;

namespace AI_CRM.Presentation.ViewModels.Customers;

public partial class CustomerMessageHistoryVm : ObservableObject
{
    [ObservableProperty]
    private DateTime _sentAt;

    [ObservableProperty]
    private string _subject = string.Empty;

    [ObservableProperty]
    private string _body = string.Empty;

    [ObservableProperty]
    private DeliveryStatus _status;

    [ObservableProperty]
    private string _errorMessage;

    /// <summary>
    /// Sent and Failed get fixed success and failure labels; any other status falls back to the
    /// enum member's name.
    /// </summary>
    public string StatusText => Status switch
    {
        DeliveryStatus.Sent => "成功",
        DeliveryStatus.Failed => "失敗",
        _ => Status.ToString()
    };
}
