/*
 * Editable social account entry holding a kind, which defaults to Other, and a handle or URL, both
 * change-notifying.
 */
using AI_CRM.Core.Domain.Enums;
using CommunityToolkit.Mvvm.ComponentModel;

namespace AI_CRM.Presentation.ViewModels.Customers;

public partial class SnsAccountVm : ObservableObject
{
    public int Id { get; set; }
    [ObservableProperty] private SnsKind _kind = SnsKind.Other;
    [ObservableProperty] private string _handleOrUrl = "";
}
