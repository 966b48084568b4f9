/*
 * Builds the paths of the capture inbox. Under the root sits a devices folder, and each device has
 * its own folder holding handshake.json, a pending folder, and a status folder with one JSON file
 * per capture ID. Each helper builds on the one above it, so a folder name changes in one place.
 */
namespace AI_CRM.Core.MobileInbox;

/// <summary>
/// 受信箱のファイル配置。
/// フォルダ名定数は規範契約に準拠する。
/// </summary>
public static class MobileInboxLayout
{
    /// <summary>端末ごとのフォルダを束ねるフォルダ名。</summary>
    public const string DevicesFolderName = "devices";

    /// <summary>取込待ちキャプチャの置き場フォルダ名。</summary>
    public const string PendingFolderName = "pending";

    public const string StatusFolderName = "status";
    public const string HandshakeFileName = "handshake.json";

    public static string DevicesRoot(string inboxRoot) =>
        Path.Combine(inboxRoot, DevicesFolderName);

    public static string DeviceFolder(string inboxRoot, string deviceUuid) =>
        Path.Combine(DevicesRoot(inboxRoot), deviceUuid);

    /// <summary>
    /// With root R and device d1, this gives R/devices/d1/handshake.json, joined with the
    /// platform's path separator.
    /// </summary>
    public static string HandshakeFile(string inboxRoot, string deviceUuid) =>
        Path.Combine(DeviceFolder(inboxRoot, deviceUuid), HandshakeFileName);

    public static string PendingFolder(string inboxRoot, string deviceUuid) =>
        Path.Combine(DeviceFolder(inboxRoot, deviceUuid), PendingFolderName);

    public static string StatusFolder(string inboxRoot, string deviceUuid) =>
        Path.Combine(DeviceFolder(inboxRoot, deviceUuid), StatusFolderName);

    /// <summary>状態ファイルのパス（キャプチャ ID + ".json"）。</summary>
    public static string StatusFile(string inboxRoot, string deviceUuid, string captureId) =>
        Path.Combine(StatusFolder(inboxRoot, deviceUuid), captureId + ".json");
}
