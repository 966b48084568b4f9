namespace AI_CRM.Core.Domain.Queries;

/// <summary>監査ログ取得条件</summary>
public class AuditLogQuery
{
    /// <summary>取得開始日時（UTC）</summary>
    public DateTime? FromUtc { get; set; }

    /// <summary>取得終了日時（UTC）</summary>
    public DateTime? ToUtc { get; set; }

    /// <summary>対象エンティティ種別でフィルタ</summary>
    public string? EntityType { get; set; }

    /// <summary>ユーザーIDでフィルタ</summary>
    public Guid? UserId { get; set; }

    /// <summary>ページ番号（1始まり）</summary>
    public int Page { get; set; } = 1;

    /// <summary>1ページあたりの件数</summary>
    public int PageSize { get; set; } = 100;
}
