/*
 * Result of the online licence check: not needed, key valid, key revoked, or server unreachable.
 */
namespace AI_CRM.Core.Interfaces;

/// <summary>ライセンスのオンライン確認の結果。</summary>
public enum HeartbeatOutcome { NotApplicable, Valid, Revoked, Unreachable }
