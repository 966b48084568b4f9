namespace AI_CRM.Core.Interfaces.MobileInbox;

/// <summary>
/// The first-seen reading of one capture folder's bundle — the actual file sizes (not the sidecar's self-reported
/// numbers) and the moment the folder was first observed. The orchestrator seeds one of these per candidate folder and,
/// on a later Worker tick with a <i>different</i> <see cref="FirstSeenSizes"/> reading, replaces it with a fresh snapshot;
/// once the same reading has held for at least the stability window, the bundle passes the stability gate.
/// </summary>
/// <param name="FirstSeenSizes">
/// The actual on-disk byte lengths of the bundle's files, serialized into a canonical comparison string, so two ticks
/// reporting the same reading compare equal regardless of the order the filesystem returned the files.
/// </param>
/// <param name="FirstSeenAt">
/// The moment the orchestrator first observed this reading — the anchor the stability window counts up from (never the
/// sidecar's own timestamps or any mobile device clock). Reset only when <see cref="FirstSeenSizes"/> changes.
/// </param>
public readonly record struct CaptureStabilitySnapshot(string FirstSeenSizes, DateTimeOffset? FirstSeenAt);
