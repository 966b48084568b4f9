/*
 * Holds one bulk-mail recipient's customer id, name, company and address; IsSelected starts true,
 * so every recipient is included until unticked.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace AI_CRM.Presentation.ViewModels.Messages;

public partial class BulkEmailRecipientVm : ObservableObject
{
    [ObservableProperty] private int _customerId;
    [ObservableProperty] private string _name = string.Empty;
    [ObservableProperty] private string _company = string.Empty;
    [ObservableProperty] private string _email = string.Empty;
    [ObservableProperty] private bool _isSelected = true;
}
