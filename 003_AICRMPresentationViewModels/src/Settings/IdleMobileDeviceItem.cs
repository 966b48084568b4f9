/*
 * Wraps one idle phone for display, keeping the original as Source and working out its name and
 * last-used text once in the constructor.
 */
using AI_CRM.Core.Interfaces.MobileInbox;

namespace AI_CRM.Presentation.ViewModels.Settings;

/// <summary>
/// 使われていないスマホ一覧の1行。生の<see cref="IdleMobileDevice"/>
/// ではなく、画面表示用に整形した値だけを持つ（<see cref="AuditLogRowVm"/>と同じ方針）。
/// </summary>
public sealed class IdleMobileDeviceItem
{
    /// <summary><c>DeviceName</c>が空/ホワイトスペースの端末の代替表示。</summary>
    public const string UnknownDeviceName = "名前のわからないスマホ";

    public IdleMobileDeviceItem(IdleMobileDevice source)
    {
        Source = source;
        DisplayName = string.IsNullOrWhiteSpace(source.DeviceName) ? UnknownDeviceName : source.DeviceName;
        // The UTC last-activity time is converted to local time, and only the date is shown.
        LastUsedText = $"最後に使われた日: {source.LastActivityUtc.ToLocalTime():yyyy/MM/dd}";
    }

    public IdleMobileDevice Source { get; }
    public string DisplayName { get; }
    public string LastUsedText { get; }
}
