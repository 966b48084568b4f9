/*
 * The company master: one row per company that customers can be linked to via Customer.CompanyId.
 * The optional text fields start empty, since the company editor reads and trims them as strings.
 */
namespace AI_CRM.Core.Domain.Entities;

/// <summary>会社マスタ。</summary>
public class Company
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string? PhoneNumber { get; set; } = string.Empty;
    public string? Address { get; set; } = string.Empty;
    public string? Website { get; set; } = string.Empty;
    public string? Industry { get; set; } = string.Empty;
    public string? Notes { get; set; } = string.Empty;
    public DateTime? UpdatedAt { get; set; }
}
