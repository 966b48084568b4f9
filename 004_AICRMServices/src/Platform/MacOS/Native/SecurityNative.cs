/*
 * Binds the Security framework's keychain item calls and loads the constants used as query keys
 * and values.
 */
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace AI_CRM.Services.Platform.MacOS.Native;

[SupportedOSPlatform("macos")]
internal static class SecurityNative
{
    private const string LibPath = "/System/Library/Frameworks/Security.framework/Security";
    private static readonly IntPtr Lib = NativeLibrary.Load(LibPath);

    /// <summary>
    /// Each export is a pointer variable, so the value stored at the export address is the object
    /// to put into a query.
    /// </summary>
    private static IntPtr ReadConstant(string name) =>
        Marshal.ReadIntPtr(NativeLibrary.GetExport(Lib, name));

    internal static readonly IntPtr KSecClass = ReadConstant("kSecClass");
    internal static readonly IntPtr KSecClassGenericPassword = ReadConstant("kSecClassGenericPassword");
    internal static readonly IntPtr KSecAttrService = ReadConstant("kSecAttrService");
    internal static readonly IntPtr KSecAttrAccount = ReadConstant("kSecAttrAccount");
    internal static readonly IntPtr KSecValueData = ReadConstant("kSecValueData");
    internal static readonly IntPtr KSecReturnData = ReadConstant("kSecReturnData");
    internal static readonly IntPtr KSecMatchLimit = ReadConstant("kSecMatchLimit");
    internal static readonly IntPtr KSecMatchLimitOne = ReadConstant("kSecMatchLimitOne");

    /// <summary>
    /// These are status codes compared against SecItem results: success, an item already present on
    /// add, and no match on lookup.
    /// </summary>
    internal const int ErrSecSuccess = 0;
    internal const int ErrSecDuplicateItem = -25299;
    internal const int ErrSecItemNotFound = -25300;

    [DllImport(LibPath)]
    internal static extern int SecItemAdd(IntPtr attributes, IntPtr result);

    /// <summary>
    /// On success, result holds a new object owned by the caller, which must release it.
    /// </summary>
    [DllImport(LibPath)]
    internal static extern int SecItemCopyMatching(IntPtr query, out IntPtr result);

    [DllImport(LibPath)]
    internal static extern int SecItemUpdate(IntPtr query, IntPtr attributesToUpdate);

    [DllImport(LibPath)]
    internal static extern int SecItemDelete(IntPtr query);
}
