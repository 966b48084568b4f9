/*
 * The scanner's read-only finding for one sweep: whether an inbox folder is configured at all, and
 * the devices whose handshake binds them to this PC.
 */
using AI_CRM.Core.Interfaces.MobileInbox;

namespace AI_CRM.Core.MobileInbox;

/// <summary>受信箱の端末調査の結果。</summary>
/// <param name="IsConfigured">受信箱フォルダが設定されているか。false なら何も読んでいない。</param>
/// <param name="Bound">この PC に紐付いている端末。</param>
public sealed record MobileDeviceSurvey(bool IsConfigured, IReadOnlyList<BoundMobileDevice> Bound);
