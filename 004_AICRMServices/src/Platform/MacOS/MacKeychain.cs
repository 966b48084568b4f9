/*
 * Reads and writes one generic-password item of the login keychain through the Security framework
 * bindings. Every CoreFoundation object made here is released before returning.
 */
using System.Runtime.Versioning;
using AI_CRM.Services.Platform.MacOS.Native;
using CF = AI_CRM.Services.Platform.MacOS.Native.CoreFoundationNative;

namespace AI_CRM.Services.Platform.MacOS;

/// <summary>キーチェーンの汎用パスワード項目の読み書き。</summary>
[SupportedOSPlatform("macos")]
internal static class MacKeychain
{
    /// <summary>項目の値を返す。項目が無ければ null。</summary>
    internal static byte[]? TryGetGenericPassword(string service, string account)
    {
        var s = CF.CreateString(service);
        var a = CF.CreateString(account);
        // The query matches a generic-password item by service and account, asks for its data and
        // limits the match to one item, so a hit comes back as a single data object in data.
        var query = CF.CreateDictionary(
            [SecurityNative.KSecClass, SecurityNative.KSecAttrService, SecurityNative.KSecAttrAccount, SecurityNative.KSecReturnData, SecurityNative.KSecMatchLimit],
            [SecurityNative.KSecClassGenericPassword, s, a, CF.BooleanTrue, SecurityNative.KSecMatchLimitOne]);
        try
        {
            // On success, data holds a CoreFoundation object that this method owns and must
            // release.
            var status = SecurityNative.SecItemCopyMatching(query, out var data);
            // A missing item is reported as null; any other non-success status throws, with the
            // numeric status in the message.
            if (status == SecurityNative.ErrSecItemNotFound) return null;
            if (status != SecurityNative.ErrSecSuccess) throw new InvalidOperationException($"キーチェーンを読めませんでした（{status}）。");
            // The bytes are copied into a managed array before the finally releases data, so the
            // returned array does not depend on it.
            try { return CF.DataToBytes(data); }
            finally { CF.Release(data); }
        }
        finally
        {
            // These run whether the lookup returned, found nothing or threw.
            CF.Release(query);
            CF.Release(s);
            CF.Release(a);
        }
    }

    /// <summary>項目を保存する（既にあれば値を置き換える）。</summary>
    internal static void SetGenericPassword(string service, string account, byte[] key)
    {
        var s = CF.CreateString(service);
        var a = CF.CreateString(account);
        var value = CF.CreateData(key);
        var item = CF.CreateDictionary(
            [SecurityNative.KSecClass, SecurityNative.KSecAttrService, SecurityNative.KSecAttrAccount, SecurityNative.KSecValueData],
            [SecurityNative.KSecClassGenericPassword, s, a, value]);
        var query = CF.CreateDictionary(
            [SecurityNative.KSecClass, SecurityNative.KSecAttrService, SecurityNative.KSecAttrAccount],
            [SecurityNative.KSecClassGenericPassword, s, a]);
        var update = CF.CreateDictionary([SecurityNative.KSecValueData], [value]);
        try
        {
            // The add is tried first. Only ErrSecDuplicateItem falls through to an update that
            // finds the item by class, service and account and replaces its data with value. Any
            // other failing status throws.
            var status = SecurityNative.SecItemAdd(item, IntPtr.Zero);
            if (status == SecurityNative.ErrSecDuplicateItem) status = SecurityNative.SecItemUpdate(query, update);
            if (status != SecurityNative.ErrSecSuccess) throw new InvalidOperationException($"キーチェーンに保存できませんでした（{status}）。");
        }
        finally
        {
            // Releases the six objects created above, whether or not the save succeeded.
            foreach (var cf in new[] { update, query, item, value, a, s }) CF.Release(cf);
        }
    }
}
