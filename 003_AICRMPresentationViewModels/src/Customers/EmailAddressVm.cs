/*
 * Editable e-mail entry whose address, label and primary flag raise change notifications, while Id
 * stays plain.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace AI_CRM.Presentation.ViewModels.Customers;

public partial class EmailAddressVm : ObservableObject
{
    public int Id { get; set; }
    [ObservableProperty] private string _address = "";
    [ObservableProperty] private string _label = "";
    [ObservableProperty] private bool _isPrimary;
}
