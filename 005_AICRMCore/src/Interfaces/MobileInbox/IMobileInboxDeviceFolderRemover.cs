namespace AI_CRM.Core.Interfaces.MobileInbox;

/// <summary>端末フォルダ（devices/&lt;uuid&gt;）を丸ごと削除する。</summary>
public interface IMobileInboxDeviceFolderRemover
{
    /// <summary>消せた（すでに無い）なら true。</summary>
    bool Remove(string inboxRoot, string deviceUuid);
}
