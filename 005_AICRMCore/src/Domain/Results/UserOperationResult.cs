using AI_CRM.Core.Domain.Entities;

namespace AI_CRM.Core.Domain.Results;

/// <summary>ユーザー操作（追加/更新）の結果。UserAccount エンティティに平文パスワードを保持しないための値オブジェクト。</summary>
public sealed class UserOperationResult
{
    /// <summary>操作成功フラグ</summary>
    public bool Success { get; init; }

    /// <summary>ユーザーアカウント（更新後の状態、成功時のみ）</summary>
    public UserAccount? User { get; init; }

    /// <summary>エラーメッセージ（失敗時のみ）</summary>
    public string? Message { get; init; }

    /// <summary>成功結果。</summary>
    public static UserOperationResult Ok(UserAccount? user = null, string? message = null)
        => new() { Success = true, User = user, Message = message };

    /// <summary>失敗結果。</summary>
    public static UserOperationResult Fail(string message)
        => new() { Success = false, Message = message };
}
