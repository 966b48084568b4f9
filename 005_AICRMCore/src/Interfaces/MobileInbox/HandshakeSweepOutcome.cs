namespace AI_CRM.Core.Interfaces.MobileInbox;

/// <summary>
/// The per-device tally one Worker tick's <see cref="IMobileInboxProcessingOrchestrator.SweepHandshakesAsync"/> call
/// reports: how many recognized devices got their <c>handshake.json</c> attempt settled this pass, and how many
/// could not be settled. Logged by the caller.
/// </summary>
/// <param name="Responded">Recognized devices whose <c>handshake.json</c> attempt settled this pass — includes both a fresh first-time match AND an already-present (never overwritten) response from a previous Worker run.</param>
/// <param name="Skipped">Recognized devices whose <c>handshake.json</c> attempt could not settle this pass (no matching roster record yet, so this retries next tick — or the transport write itself threw).</param>
public sealed record HandshakeSweepOutcome(int Responded, int Skipped);
