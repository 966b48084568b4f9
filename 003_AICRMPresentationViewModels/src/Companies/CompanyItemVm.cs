/*
 * Flat row for the company list, copied once from a Company by FromEntity. It keeps no reference
 * to the entity, so later entity changes need a new row.
 */
using AI_CRM.Core.Domain.Entities;
using CommunityToolkit.Mvvm.ComponentModel;

namespace AI_CRM.Presentation.ViewModels.Companies;

public partial class CompanyItemVm : ObservableObject
{
    [ObservableProperty] private int _id;
    [ObservableProperty] private string _name = string.Empty;
    [ObservableProperty] private string _industry = string.Empty;
    [ObservableProperty] private DateTime? _updatedAt;

    public static CompanyItemVm FromEntity(Company c) => new()
    {
        Id = c.Id,
        Name = c.Name,
        Industry = c.Industry,
        UpdatedAt = c.UpdatedAt
    };
}
