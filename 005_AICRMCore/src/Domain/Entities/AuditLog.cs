/*
 * One audit row per inserted, updated or deleted entity, written when changes are saved. It keeps
 * who did it (user id and a copy of the name), on which PC, which columns changed and their
 * values before and after as JSON.
 */
using AI_CRM.Core.Domain.Enums;

namespace AI_CRM.Core.Domain.Entities;

/// <summary>監査ログ。</summary>
public class AuditLog
{
    public int Id { get; set; }
    public DateTime TimestampUtc { get; set; }
    /// <summary>エンティティの型名（Customer など）。</summary>
    public string EntityType { get; set; } = string.Empty;
    /// <summary>主キーの値（複合キーは連結）。</summary>
    public string EntityId { get; set; } = string.Empty;
    public AuditAction Action { get; set; }
    /// <summary>変わった列名の JSON 配列。</summary>
    public string ChangedColumns { get; set; } = string.Empty;
    /// <summary>変更前の値（列名→値の JSON）。</summary>
    public string? OldValues { get; set; }
    /// <summary>変更後の値（列名→値の JSON）。</summary>
    public string? NewValues { get; set; }
    public Guid? UserId { get; set; }
    /// <summary>記録時点のユーザー表示名。</summary>
    public string? UserNameSnapshot { get; set; }
    public string DeviceName { get; set; } = string.Empty;
}
