/*
 * Reads a file's common flags word through getattrlist. It returns false instead of throwing when
 * the call fails or libSystem cannot be resolved.
 */
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace AI_CRM.Services.Platform.MacOS.Native;

/// <summary>macOS のファイルフラグ取得(getattrlist)。</summary>
[SupportedOSPlatform("macos")]
internal static class DarwinFileNative
{
    internal const uint SfDataless = 0x40000000;
    private const ushort AttrBitMapCount = 5;
    private const uint AttrCmnFlags = 0x00040000;

    /// <summary>
    /// Mirrors the native attrlist header, with a bitmap count of 5 and one mask per attribute
    /// group. Only the common group is requested.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    private struct AttrList
    {
        public ushort Bitmapcount;
        public ushort Reserved;
        public uint Commonattr;
        public uint Volattr;
        public uint Dirattr;
        public uint Fileattr;
        public uint Forkattr;
    }

    /// <summary>
    /// getattrlist writes a length word before the requested attributes, so the flags follow at
    /// offset 4.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    private struct CommonFlagsBuffer
    {
        public uint Length;
        public uint Flags;
    }

    [DllImport("libSystem.dylib", SetLastError = true)]
    private static extern int getattrlist(
        [MarshalAs(UnmanagedType.LPStr)] string path,
        ref AttrList attrList,
        out CommonFlagsBuffer attrBuf,
        IntPtr attrBufSize,
        uint options);

    internal static bool TryGetCommonFlags(string path, out uint flags)
    {
        flags = 0;
        var request = new AttrList { Bitmapcount = AttrBitMapCount, Commonattr = AttrCmnFlags };

        try
        {
            // Options 0 means a symbolic link at the path is followed, not inspected itself.
            var result = getattrlist(
                path,
                ref request,
                out var buffer,
                Marshal.SizeOf<CommonFlagsBuffer>(),
                0);

            // On a nonzero result, flags stays 0 and the error number is not read.
            if (result != 0)
            {
                return false;
            }

            flags = buffer.Flags;
            return true;
        }
        catch (DllNotFoundException)
        {
            return false;
        }
        catch (EntryPointNotFoundException)
        {
            return false;
        }
    }
}
