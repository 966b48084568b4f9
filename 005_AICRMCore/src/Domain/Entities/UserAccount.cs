/*
 * A staff member who can sign in on this PC. The PIN is never stored: only its PBKDF2 hash and
 * salt from PinHasher.
 */
using AI_CRM.Core.Domain.Enums;

namespace AI_CRM.Core.Domain.Entities;

/// <summary>メンバー（ログインユーザー）。</summary>
public class UserAccount
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string DisplayName { get; set; } = string.Empty;
    public UserRole Role { get; set; }
    public bool IsActive { get; set; } = true;
    public DateTime CreatedAtUtc { get; set; }
    /// <summary>PIN のハッシュ（Base64、PinHasher.Hash）。</summary>
    public string PinHash { get; set; } = string.Empty;
    /// <summary>PIN のソルト（Base64）。</summary>
    public string PinSalt { get; set; } = string.Empty;
}
