/*
 * Callers first find idle devices, then pass each to RemoveAsync, which may decline and return
 * false.
 */
namespace AI_CRM.Core.Interfaces.MobileInbox;

/// <summary>しばらく使われていない端末フォルダの一覧と片づけ。</summary>
public interface IMobileInboxDeviceMaintenance
{
    Task<IReadOnlyList<IdleMobileDevice>> FindIdleDevicesAsync();

    /// <summary>待っているキャプチャがなく同期も済んでいれば片づけて true、そうでなければ false。</summary>
    Task<bool> RemoveAsync(IdleMobileDevice device);
}
