/*
 * Immutable snapshot of the cloud vault sync: the mode, whether another PC holds the lock and
 * that lock, when this PC last synced, and why sync stopped, if it did.
 */
namespace AI_CRM.Core.Domain.Results;

/// <summary>クラウド保管庫との同期状態。</summary>
public sealed class CloudSyncStatus
{
    public CloudSyncMode Mode { get; init; }
    /// <summary>他の PC が編集中（ロック保持中）か。</summary>
    public bool HeldByOther { get; init; }
    /// <summary>保管庫のロック情報。</summary>
    public VaultLock? LockInfo { get; init; }
    public DateTime? LastSyncedAtUtc { get; init; }
    /// <summary>同期できなかった理由。</summary>
    public string? LastError { get; init; }
}
