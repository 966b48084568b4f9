/*
 * Carries one meeting record's fields for list rows and the detail page, each exposed through
 * generated properties that raise change notifications.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace AI_CRM.Presentation.ViewModels.Meetings;

/// <summary>
/// 商談記録一覧の行データ。
/// </summary>
public partial class MeetingRecordListItemVm : ObservableObject
{
    [ObservableProperty] private int _id;
    /// <summary>
    /// The detail page uses CustomerId to open the customer.
    /// </summary>
    [ObservableProperty] private int _customerId;
    [ObservableProperty] private string _customerName = string.Empty;
    [ObservableProperty] private string _company = string.Empty;
    [ObservableProperty] private string _title = string.Empty;
    [ObservableProperty] private DateTime _meetingAt;
    [ObservableProperty] private string _markdownBody = string.Empty;
}
