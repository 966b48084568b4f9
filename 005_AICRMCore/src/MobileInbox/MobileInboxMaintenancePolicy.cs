namespace AI_CRM.Core.MobileInbox;

/// <summary>
/// モバイル受信箱のメンテナンス方針。
/// </summary>
public static class MobileInboxMaintenancePolicy
{
    /// <summary>
    /// 放置端末フォルダの判定窓。
    /// </summary>
    public static readonly TimeSpan IdleDeviceFolderThreshold = TimeSpan.FromDays(90);
}
