/*
 * Windows machine fingerprint: the MachineGuid that Windows writes at setup
 * (HKLM\SOFTWARE\Microsoft\Cryptography), hashed with SHA-256. The host name stands in only when
 * the value cannot be read.
 */
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;
using AI_CRM.Core.Interfaces;
using Microsoft.Win32;

namespace AI_CRM.Services.Platform.Windows;

/// <summary>Windows のマシン ID（MachineGuid のハッシュ）。</summary>
[SupportedOSPlatform("windows")]
public sealed class WindowsMachineIdentityService : IMachineIdentityService
{
    private readonly Lazy<string> _fingerprint = new(Compute);

    public string GetFingerprint() => _fingerprint.Value;

    private static string Compute()
    {
        // 32 ビットプロセスでも 64 ビット側の値を読む。
        using var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        using var key = hklm.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
        var id = key?.GetValue("MachineGuid") as string;
        if (string.IsNullOrWhiteSpace(id)) id = Environment.MachineName;
        return Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(id.Trim())));
    }
}
