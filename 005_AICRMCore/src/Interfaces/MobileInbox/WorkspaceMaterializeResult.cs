using AI_CRM.Core.MobileInbox.Verification;

namespace AI_CRM.Core.Interfaces.MobileInbox;

/// <summary>
/// The outcome of one <see cref="IMobileInboxProcessingOrchestrator.MaterializeWorkspaceAsync"/> call: whether the capture's
/// unzipped workspace actually ended up in place, and the failure reason when it did not.
/// </summary>
/// <param name="Succeeded">True only when <see cref="WorkDirectory"/> is populated with the capture's unzipped workspace; false on any failure.</param>
/// <param name="Reason">
/// When <see cref="Succeeded"/> is false, the reason the workspace could not be materialized (for example
/// <see cref="NotYetReason.WorkspaceCopyFailed"/> for an unreadable zip or a filesystem error, retried next tick).
/// Null when <see cref="Succeeded"/> is true.
/// </param>
/// <param name="WorkDirectory">The absolute path to the materialized workspace directory the caller's <c>finally</c> block cleans up; null whenever <see cref="Succeeded"/> is false.</param>
public readonly record struct WorkspaceMaterializeResult(bool Succeeded, NotYetReason? Reason, string? WorkDirectory);
