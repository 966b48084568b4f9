/*
 * The states of one mobile import job. Imported and Failed are the terminal states
 * (MobileImportLedgerPolicy.IsTerminal); the others are steps on the way there.
 */
namespace AI_CRM.Core.Domain.Enums;

/// <summary>スマホ取り込みジョブ（<see cref="Entities.MobileImportJob"/>）の状態。</summary>
public enum MobileImportJobStatus
{
    /// <summary>初めて見つけた（まだ検証していない）。</summary>
    Received = 0,
    /// <summary>検証中（サイズの安定待ちなど）。</summary>
    Processing = 1,
    /// <summary>未対応の書式版のため保留中。</summary>
    UnsupportedSchema = 2,
    PendingCloudPublish = 3,
    PendingNativeStatus = 4,
    /// <summary>顧客として取り込み済み（終局）。</summary>
    Imported = 5,
    /// <summary>失敗（終局、理由は ErrorCode）。</summary>
    Failed = 6,
    /// <summary>名刺を読み取り、顧客を登録しているところ。</summary>
    ImportingCustomer = 7,
    ImportingRecord = 8,
    DeletingRemoteFiles = 9,
}
