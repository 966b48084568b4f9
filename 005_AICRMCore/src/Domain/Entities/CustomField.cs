/*
 * User-defined extra fields for customers: the field definitions and one value row per customer
 * and field.
 */
namespace AI_CRM.Core.Domain.Entities;

/// <summary>カスタム項目の定義。</summary>
public class CustomFieldDefinition
{
    public int Id { get; set; }
    /// <summary>値を引くキー。</summary>
    public string FieldKey { get; set; } = string.Empty;
    /// <summary>表示名。</summary>
    public string FieldName { get; set; } = string.Empty;
    /// <summary>入力の種類（text など）。</summary>
    public string FieldType { get; set; } = "text";
    public int DisplayOrder { get; set; }
    public bool IsActive { get; set; } = true;
    public DateTime CreatedAt { get; set; }
}

/// <summary>お客様ごとのカスタム項目の値。</summary>
public class CustomFieldValue
{
    public int Id { get; set; }
    public int CustomerId { get; set; }
    public int CustomFieldDefinitionId { get; set; }
    public CustomFieldDefinition Definition { get; set; }
    public string? Value { get; set; }
    public DateTime UpdatedAt { get; set; }
}
