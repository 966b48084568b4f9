/*
 * Enums for members, the audit log, the licence (tier, plan, gated features) and the cloud folder
 * health check.
 */
namespace AI_CRM.Core.Domain.Enums;

/// <summary>メンバーの役割。</summary>
public enum UserRole { Admin, Member }

/// <summary>監査ログの操作（登録、変更、削除）。</summary>
public enum AuditAction { Insert, Update, Delete }

/// <summary>ライセンスの階層（昇順。FeatureGate が &gt;= で比べる）。</summary>
public enum LicenseTier { Free, Solo, Pro, Business }

/// <summary>ライセンスの支払い形態。</summary>
public enum LicensePlan { Subscription, Lifetime }

/// <summary>階層で開放される機能。</summary>
public enum FeatureKey { GoogleContactSync, AppleContactSync, MassEmail, FullExport, PrioritySupport, TeamUsers }

/// <summary>保管庫フォルダ診断の結果（問題なし、注意、使用不可）。</summary>
public enum HealthLevel { Ok, Warning, Error }
