namespace AI_CRM.Core.Interfaces.MobileInbox;

/// <summary>
/// One enumerated non-finalized capture folder under a <b>recognized</b> mobile device's <c>pending</c> area — discovered,
/// not yet stability-gated or inspected. Carries exactly the locators the orchestrator needs to read that one folder's
/// bundle later; the media file name and the actual on-disk file sizes are deliberately <i>not</i> carried here — the
/// orchestrator reads both freshly each Worker tick rather than snapping either from a one-shot enumeration.
/// </summary>
/// <param name="DeviceUuid">The device's <c>DeviceUuid</c> — the grouping key the orchestrator uses to seed/refresh each device's serialized processing chain.</param>
/// <param name="CaptureId">The folder's own name — the capture identity the <c>devices/&lt;deviceUuid&gt;/pending/&lt;captureId&gt;/</c> convention assigns it.</param>
/// <param name="PendingFolderPath">Absolute path to the capture folder itself (<c>&lt;inboxRoot&gt;/devices/&lt;deviceUuid&gt;/pending/&lt;captureId&gt;</c>).</param>
/// <param name="SidecarPath">Absolute path to its own <c>sidecar.json</c>.</param>
public sealed record CaptureCandidate(string DeviceUuid, string CaptureId, string PendingFolderPath, string SidecarPath);
