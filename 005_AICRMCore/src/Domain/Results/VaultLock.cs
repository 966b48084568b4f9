/*
 * Records which device holds the lock, with UTC acquisition and heartbeat times.
 */
namespace AI_CRM.Core.Domain.Results;

public sealed record VaultLock(
    string DeviceId,
    string DeviceName,
    string UserLabel,
    DateTime AcquiredAtUtc,
    DateTime HeartbeatAtUtc,
    string AppVersion,
    string? UserName = null);
