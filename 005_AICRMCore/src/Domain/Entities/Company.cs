/*
 * The company master: one row per company that customers can be linked to via Customer.CompanyId.
 */
namespace AI_CRM.Core.Domain.Entities;

/// <summary>会社マスタ。</summary>
public class Company
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string? PhoneNumber { get; set; }
    public string? Address { get; set; }
    public string? Website { get; set; }
    public string? Industry { get; set; }
    public string? Notes { get; set; }
    public DateTime? UpdatedAt { get; set; }
}
