/*
 * In-memory stand-ins for the two platform abstractions the licence and mail code read: the
 * secure settings store and the machine fingerprint.
 */
using AI_CRM.Core.Interfaces;

namespace AI_CRM.Tests.Core;

internal sealed class InMemorySecureSettings : ISecureSettingsService
{
    public Dictionary<string, string> Values { get; } = new();
    public string? Get(string key) => Values.GetValueOrDefault(key);
    public void Set(string key, string value) => Values[key] = value;
}

internal sealed class FixedMachine(string fingerprint) : IMachineIdentityService
{
    public string GetFingerprint() => fingerprint;
}
