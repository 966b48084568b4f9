/*
 * One asynchronous, cancellable call per capture: given its id and verified files, it yields a
 * WorkspaceMaterializeResult.
 */
using AI_CRM.Core.MobileInbox.Verification;

namespace AI_CRM.Core.Interfaces.MobileInbox;

/// <summary>検証済みの画像を受信箱の外（PC の作業フォルダ）へ写す。</summary>
public interface IMobileImportWorkspace
{
    Task<WorkspaceMaterializeResult> MaterializeAsync(string captureId, IReadOnlyList<VerifiedFile> files, CancellationToken ct);
}
