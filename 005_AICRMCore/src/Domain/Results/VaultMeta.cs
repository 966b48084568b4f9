/*
 * Immutable store metadata with a generation count, last device and UTC update time.
 */
namespace AI_CRM.Core.Domain.Results;

public sealed record VaultMeta(
    string SchemaMigrationId,
    string AppVersion,
    long Generation,
    string LastDeviceId,
    DateTime UpdatedAtUtc);
