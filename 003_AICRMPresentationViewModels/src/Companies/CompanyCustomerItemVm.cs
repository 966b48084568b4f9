/*
 * Builds a read-only company-contact row from a Customer entity.
 */
using AI_CRM.Core.Domain.Entities;
using CommunityToolkit.Mvvm.ComponentModel;

namespace AI_CRM.Presentation.ViewModels.Companies;

public partial class CompanyCustomerItemVm : ObservableObject
{
    public int Id { get; set; }
    public string FullName { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public string PrimaryEmail { get; set; } = string.Empty;

    /// <summary>
    /// Name is last then first name, trimmed so a missing part leaves no stray space; e-mail is the
    /// primary address, else the first address, else empty.
    /// </summary>
    public static CompanyCustomerItemVm FromEntity(Customer c) => new()
    {
        Id = c.Id,
        FullName = $"{c.LastName} {c.FirstName}".Trim(),
        Title = c.Title,
        PrimaryEmail = c.EmailAddresses.FirstOrDefault(e => e.IsPrimary)?.Value
            ?? c.EmailAddresses.FirstOrDefault()?.Value
            ?? string.Empty,
    };
}
