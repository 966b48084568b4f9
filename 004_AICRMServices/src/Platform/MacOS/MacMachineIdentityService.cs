/*
 * macOS machine fingerprint: the hardware UUID (IOPlatformUUID of the platform expert device in the
 * I/O Registry), hashed with SHA-256. The host name stands in only when IOKit gives no value.
 */
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;
using AI_CRM.Core.Interfaces;
using CF = AI_CRM.Services.Platform.MacOS.Native.CoreFoundationNative;

namespace AI_CRM.Services.Platform.MacOS;

/// <summary>macOS のマシン ID（IOPlatformUUID のハッシュ）。</summary>
[SupportedOSPlatform("macos")]
public sealed class MacMachineIdentityService : IMachineIdentityService
{
    private const string IoKit = "/System/Library/Frameworks/IOKit.framework/IOKit";

    [DllImport(IoKit)]
    private static extern IntPtr IOServiceMatching(string name);

    [DllImport(IoKit)]
    private static extern uint IOServiceGetMatchingService(uint mainPort, IntPtr matching);

    [DllImport(IoKit)]
    private static extern IntPtr IORegistryEntryCreateCFProperty(uint entry, IntPtr key, IntPtr allocator, uint options);

    [DllImport(IoKit)]
    private static extern int IOObjectRelease(uint obj);

    private readonly Lazy<string> _fingerprint = new(Compute);

    public string GetFingerprint() => _fingerprint.Value;

    private static string Compute()
    {
        var id = ReadPlatformUuid();
        if (string.IsNullOrWhiteSpace(id)) id = Environment.MachineName;
        return Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(id)));
    }

    private static string? ReadPlatformUuid()
    {
        try
        {
            // IOServiceGetMatchingService consumes the matching dictionary; port 0 is the default main port.
            var service = IOServiceGetMatchingService(0, IOServiceMatching("IOPlatformExpertDevice"));
            if (service == 0) return null;
            var key = CF.CreateString("IOPlatformUUID");
            try
            {
                var value = IORegistryEntryCreateCFProperty(service, key, IntPtr.Zero, 0);
                if (value == IntPtr.Zero) return null;
                try { return CF.StringToManaged(value); }
                finally { CF.Release(value); }
            }
            finally
            {
                CF.Release(key);
                IOObjectRelease(service);
            }
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
            return null;
        }
    }
}
