/*
 * Linux machine fingerprint: the systemd machine id (/etc/machine-id, or the D-Bus copy), hashed
 * with SHA-256 so the raw id never leaves the PC. The host name stands in only when neither file
 * can be read.
 */
using System.Security.Cryptography;
using System.Text;
using AI_CRM.Core.Interfaces;

namespace AI_CRM.Services.Platform.Linux;

/// <summary>Linux のマシン ID（/etc/machine-id のハッシュ）。</summary>
public sealed class LinuxMachineIdentityService : IMachineIdentityService
{
    private readonly Lazy<string> _fingerprint = new(Compute);

    public string GetFingerprint() => _fingerprint.Value;

    private static string Compute()
    {
        var id = new[] { "/etc/machine-id", "/var/lib/dbus/machine-id" }
            .Where(File.Exists)
            .Select(p => File.ReadAllText(p).Trim())
            .FirstOrDefault(s => s.Length > 0) ?? Environment.MachineName;
        return Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(id)));
    }
}
