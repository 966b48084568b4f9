/*
 * Bridges to CoreFoundation so that keychain queries can be built from managed values and their
 * results read back. It creates CFString, CFData and CFDictionary objects and converts CFData and
 * CFString back to managed values. Objects from the Create helpers belong to the caller and must
 * go to Release. The library handle and exported constants are resolved once, on first use of the
 * class.
 */
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text;

namespace AI_CRM.Services.Platform.MacOS.Native;

[SupportedOSPlatform("macos")]
internal static class CoreFoundationNative
{
    private const string LibPath = "/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation";
    private const uint Utf8Encoding = 0x08000100;

    [DllImport(LibPath, CharSet = CharSet.Ansi)]
    private static extern IntPtr CFStringCreateWithCString(IntPtr allocator, string cStr, uint encoding);

    [DllImport(LibPath)]
    private static extern IntPtr CFDataCreate(IntPtr allocator, byte[] bytes, IntPtr length);

    [DllImport(LibPath)]
    private static extern IntPtr CFDictionaryCreate(
        IntPtr allocator,
        IntPtr[] keys,
        IntPtr[] values,
        IntPtr numValues,
        IntPtr keyCallBacks,
        IntPtr valueCallBacks);

    [DllImport(LibPath)]
    private static extern void CFRelease(IntPtr cf);

    [DllImport(LibPath)]
    private static extern IntPtr CFDataGetBytePtr(IntPtr theData);

    [DllImport(LibPath)]
    private static extern IntPtr CFDataGetLength(IntPtr theData);

    [DllImport(LibPath, CharSet = CharSet.Ansi)]
    [return: MarshalAs(UnmanagedType.I1)]
    private static extern bool CFStringGetCString(IntPtr theString, byte[] buffer, IntPtr bufferSize, uint encoding);

    private static readonly IntPtr Lib = NativeLibrary.Load(LibPath);

    /// <summary>
    /// The callback exports are structures, so their addresses are passed as they are.
    /// kCFBooleanTrue is a pointer variable, so its export is dereferenced to get the CFBoolean
    /// value.
    /// </summary>
    internal static readonly IntPtr TypeDictionaryKeyCallBacks =
        NativeLibrary.GetExport(Lib, "kCFTypeDictionaryKeyCallBacks");

    internal static readonly IntPtr TypeDictionaryValueCallBacks =
        NativeLibrary.GetExport(Lib, "kCFTypeDictionaryValueCallBacks");

    internal static readonly IntPtr BooleanTrue =
        Marshal.ReadIntPtr(NativeLibrary.GetExport(Lib, "kCFBooleanTrue"));

    internal static IntPtr CreateString(string value) => CFStringCreateWithCString(IntPtr.Zero, value, Utf8Encoding);

    internal static IntPtr CreateData(byte[] bytes) => CFDataCreate(IntPtr.Zero, bytes, bytes.Length);

    /// <summary>
    /// keys.Length is the entry count, so values must hold at least as many items. With the CFType
    /// callbacks the dictionary retains its keys and values, so the caller may release its own
    /// references afterwards.
    /// </summary>
    internal static IntPtr CreateDictionary(IntPtr[] keys, IntPtr[] values) =>
        CFDictionaryCreate(
            IntPtr.Zero,
            keys,
            values,
            keys.Length,
            TypeDictionaryKeyCallBacks,
            TypeDictionaryValueCallBacks);

    internal static void Release(IntPtr cf)
    {
        // CFRelease must not be given NULL, so the result of a failed Create can be passed here
        // unchecked.
        if (cf != IntPtr.Zero)
        {
            CFRelease(cf);
        }
    }

    internal static byte[] DataToBytes(IntPtr cfData)
    {
        var length = (int)CFDataGetLength(cfData);
        var bytes = new byte[length];
        // An empty CFData gives an empty array without its byte pointer being read.
        if (length > 0)
        {
            Marshal.Copy(CFDataGetBytePtr(cfData), bytes, 0, length);
        }

        return bytes;
    }

    internal static string? StringToManaged(IntPtr cfString)
    {
        var buffer = new byte[512];
        // CFStringGetCString fails, and null is returned, when the UTF-8 text plus its terminator
        // does not fit in 512 bytes.
        if (!CFStringGetCString(cfString, buffer, buffer.Length, Utf8Encoding))
        {
            return null;
        }

        // The text ends at the first zero byte. The whole buffer is used only if there is no zero
        // byte.
        var length = Array.IndexOf(buffer, (byte)0);
        return Encoding.UTF8.GetString(buffer, 0, length < 0 ? buffer.Length : length);
    }
}
