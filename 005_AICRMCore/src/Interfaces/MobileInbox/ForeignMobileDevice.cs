namespace AI_CRM.Core.Interfaces.MobileInbox;

/// <summary>
/// One <see cref="IMobileInboxDeviceDiscovery"/> finding from the registered branch: an <c>approved</c> device whose roster
/// record names a different PC — so the caller shows it on a read-only "assigned to another PC" screen
/// instead of binding the mobile inbox to it.
/// </summary>
/// <param name="DeviceName">The device's own configured name.</param>
/// <param name="OwningPcName">The exact <c>owning_pc</c> value the roster record carries (a different PC's configured name, by construction).</param>
public sealed record ForeignMobileDevice(string DeviceName, string OwningPcName);
