/*
 * SES (engineer staffing) details of a customer: one profile per customer, and the skills picked
 * from the SesSkill master through CustomerSesSkill.
 */
using AI_CRM.Core.Domain.Enums;

namespace AI_CRM.Core.Domain.Entities;

/// <summary>SES プロフィール（お客様と 1:1）。</summary>
public class SesProfile
{
    public int Id { get; set; }
    public int CustomerId { get; set; }
    public Customer Customer { get; set; }
    public SesRole SesRole { get; set; }
    public EmploymentType EmploymentType { get; set; }
    public int? YearsOfExperience { get; set; }
    public AvailabilityStatus AvailabilityStatus { get; set; }
    public DateTime? AvailableFrom { get; set; }
    public string? WorkLocation { get; set; }
    public string? NearestStation { get; set; }
    /// <summary>月額単価。</summary>
    public decimal? MonthlyRate { get; set; }
}

/// <summary>SES スキルのマスタ。</summary>
public class SesSkill
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string? Category { get; set; }
}

/// <summary>お客様と SES スキルの関連（キーは CustomerId, SesSkillId）。</summary>
public class CustomerSesSkill
{
    public int CustomerId { get; set; }
    public int SesSkillId { get; set; }
    public SesSkill SesSkill { get; set; }
}
