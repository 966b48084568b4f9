/*
 * Cloud vault sync modes: off, read-only (another PC holds the lock), normal (this PC holds it),
 * and blocked (stopped; the reason is in CloudSyncStatus.LastError).
 */
namespace AI_CRM.Core.Domain.Results;

/// <summary>クラウド同期の状態。</summary>
public enum CloudSyncMode { Disabled, ReadOnly, Normal, Blocked }
