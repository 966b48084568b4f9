/*
 * Editable phone entry whose value and label raise change notifications, while Id stays plain.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace AI_CRM.Presentation.ViewModels.Customers;

public partial class PhoneNumberVm : ObservableObject
{
    public int Id { get; set; }
    [ObservableProperty] private string _value = "";
    [ObservableProperty] private string _label = "";
}
