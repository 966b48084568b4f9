namespace AI_CRM.Core.Interfaces.MobileInbox;

/// <summary>
/// One <see cref="IMobileInboxDeviceDiscovery"/> finding from the registered branch: an <c>approved</c> device
/// (ADR-0007 §7) whose <c>device.json</c> passes the marker/protocol-version gate, AND that a local, Active
/// <c>MobileDevice</c> record has claimed (<c>remote_device_uuid</c> matches this device's <c>DeviceUuid</c>). Only this
/// combination gets the mobile inbox's full watch-and-process pipeline; an <c>approved</c> roster record owned by another
/// PC is surfaced separately as a <see cref="ForeignMobileDevice"/> instead of here.
/// </summary>
/// <param name="DeviceUuid">The device's own UUID (its roster directory's name, by construction the same value as <c>device.json</c>'s own <c>device_uuid</c> field).</param>
/// <param name="DeviceName">The configured name the device is known by — the same string as <c>device.json</c>'s own <c>device_name</c> field.</param>
/// <param name="PendingFolderPath">ADR-0007 §3: the exact folder ingest watches for complete capture bundles from this device — <c>&lt;TransferRoot&gt;/&lt;deviceUuid&gt;/captures/pending/</c>.</param>
/// <param name="StatusFolderPath">ADR-0007 §3/§8: the exact folder the PC writes this device's terminal <c>verdict.json</c>/<c>quarantine.json</c>/<c>failure.json</c> results into — <c>&lt;TransferRoot&gt;/&lt;deviceUuid&gt;/captures/outbox/</c>.</param>
public sealed record BoundMobileDevice(string DeviceUuid, string DeviceName, string PendingFolderPath, string StatusFolderPath);
