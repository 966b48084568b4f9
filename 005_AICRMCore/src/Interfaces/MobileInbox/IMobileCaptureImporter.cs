using AI_CRM.Core.Domain.Entities;
using AI_CRM.Core.MobileInbox.Documents;

namespace AI_CRM.Core.Interfaces.MobileInbox;

/// <summary>受け取ったキャプチャを読み取り、顧客として取り込む。</summary>
public interface IMobileCaptureImporter
{
    /// <summary>ジョブを一歩進める。<paramref name="document"/> は検証直後だけ渡される（それ以外は null）。</summary>
    Task<MobileImportStep> AdvanceAsync(MobileImportJob job, BoundMobileDevice device, SidecarDocument? document, CancellationToken ct);

    /// <summary>終局したジョブの、書けていない状態の書き込みと pending の削除をやり直す。</summary>
    Task ReconcileAsync(MobileImportJob job, BoundMobileDevice device, CancellationToken ct);

    /// <summary>このインスタンスで status file の書き込みに失敗した数。</summary>
    int StatusPublishFailureCount { get; }

    /// <summary>このインスタンスで pending を削除したキャプチャの数。</summary>
    int PendingPurgedCount { get; }
}
