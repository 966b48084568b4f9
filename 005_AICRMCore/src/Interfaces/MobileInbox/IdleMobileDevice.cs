namespace AI_CRM.Core.Interfaces.MobileInbox;

/// <summary>
/// One <see cref="IMobileInboxDeviceDiscovery"/> finding from the idle roster branch: a mobile device whose
/// <c>handshake.json</c> passes the marker/protocol-version gate but whose registration is not yet
/// <c>approved</c>/<c>revoked</c>, so the caller should show it on the idle screen as a candidate to enroll
/// rather than binding it.
/// </summary>
/// <param name="DeviceUuid">The device's own UUID (its roster directory's name, by construction the same value as <c>handshake.json</c>'s own <c>deviceUuid</c> field).</param>
/// <param name="DeviceName">The configured name the device is known by — the same string as <c>handshake.json</c>'s own <c>deviceName</c> field.</param>
/// <param name="LastActivityUtc">The device's most recent observed activity time.</param>
public sealed record IdleMobileDevice(string DeviceUuid, string DeviceName, DateTimeOffset LastActivityUtc);
