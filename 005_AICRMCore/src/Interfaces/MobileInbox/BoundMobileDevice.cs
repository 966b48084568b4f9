namespace AI_CRM.Core.Interfaces.MobileInbox;

/// <summary>
/// One <see cref="IMobileInboxDeviceDiscovery"/> finding from the registered branch: an <c>approved</c> device
/// whose <c>handshake.json</c> passes the marker/protocol-version gate, AND that a local, Active
/// <c>MobileDevice</c> record has claimed (<c>remote_device_uuid</c> matches this device's <c>DeviceUuid</c>). Only this
/// combination gets the mobile inbox's full watch-and-process pipeline; an <c>approved</c> roster record owned by another
/// PC is surfaced separately as a <see cref="ForeignMobileDevice"/> instead of here.
/// </summary>
/// <param name="DeviceUuid">The device's own UUID (its roster directory's name, by construction the same value as <c>handshake.json</c>'s own <c>deviceUuid</c> field).</param>
/// <param name="DeviceName">The configured name the device is known by — the same string as <c>handshake.json</c>'s own <c>deviceName</c> field.</param>
/// <param name="PendingFolderPath">The exact folder ingest watches for complete capture bundles from this device — <c>&lt;inboxRoot&gt;/devices/&lt;deviceUuid&gt;/pending/</c>.</param>
/// <param name="StatusFolderPath">The exact folder the PC writes this device's <c>&lt;captureId&gt;.json</c> status files into — <c>&lt;inboxRoot&gt;/devices/&lt;deviceUuid&gt;/status/</c>.</param>
public sealed record BoundMobileDevice(string DeviceUuid, string DeviceName, string PendingFolderPath, string StatusFolderPath);
