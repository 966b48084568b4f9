/*
 * Gives this PC a lasting UUIDv7 identity and a display name, both read from the secure settings
 * store. PcUuid reads and validates the stored UUID once under a lock, creating and saving a new
 * one if needed, and then serves it from a cache. PcName is read fresh on every call.
 */
using AI_CRM.Core.Interfaces;
using AI_CRM.Core.Interfaces.MobileInbox;
using AI_CRM.Core.MobileInbox.Validation;

namespace AI_CRM.Services.MobileInbox;

/// <summary>
/// Supplies the PC's stable identity from the machine-local secure settings store.
/// </summary>
/// <remarks>
/// The UUID persists under <see cref="UuidSettingKey"/>; the display name
/// falls back to the machine name until the operator sets one. Threads can
/// share one instance. The cached UUID is read-only after first use.
/// </remarks>
public sealed class PcIdentityService : IPcIdentityService
{
    /// <summary>Settings key for the PC's stable lowercase UUIDv7 identity.</summary>
    public const string UuidSettingKey = "pc_uuid";

    /// <summary>Human-facing PC name; falls back to the machine name.</summary>
    public const string NameSettingKey = "pc_name";

    private readonly ISecureSettingsService _settings;
    /// <summary>
    /// Null until the first read, and written only inside the lock.
    /// </summary>
    private string? _cachedUuid;
    private readonly object _gate = new();

    /// <summary>Initializes the service with the machine settings store.</summary>
    public PcIdentityService(ISecureSettingsService settings)
    {
        _settings = settings;
    }

    /// <inheritdoc />
    public string PcUuid
    {
        get
        {
            // Fast path: the UUID never changes once cached.
            if (_cachedUuid is not null)
            {
                return _cachedUuid;
            }

            // Checked again inside the lock so that two threads that both missed the cache cannot
            // each create and save a different UUID.
            lock (_gate)
            {
                if (_cachedUuid is not null)
                {
                    return _cachedUuid;
                }

                var stored = _settings.Get(UuidSettingKey)?.Trim();
                // A missing, blank or malformed stored value is replaced with a new UUID. The new
                // UUID is saved, so later runs reuse it.
                if (!MobileIdentifier.IsValidUuidV7(stored))
                {
                    stored = MobileIdentifier.NewUuidV7();
                    _settings.Set(UuidSettingKey, stored);
                }

                _cachedUuid = stored;
                return _cachedUuid;
            }
        }
    }

    /// <inheritdoc />
    public string PcName
    {
        get
        {
            // Not cached, so a name the operator sets is used on the next read. A name that is
            // only whitespace counts as unset.
            var stored = _settings.Get(NameSettingKey)?.Trim();
            return string.IsNullOrEmpty(stored) ? Environment.MachineName : stored;
        }
    }
}
