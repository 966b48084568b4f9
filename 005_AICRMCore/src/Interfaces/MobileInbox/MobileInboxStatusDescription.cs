namespace AI_CRM.Core.Interfaces.MobileInbox;

/// <summary>受信箱フォルダの状態の説明（設定画面・取り込み画面に出す）。</summary>
/// <param name="Text">利用者向けの文。</param>
/// <param name="Succeeded">確認できたか（フォルダに届かなければ false）。</param>
/// <param name="IsConfigured">フォルダが設定されているか。</param>
public sealed record MobileInboxStatusDescription(string Text, bool Succeeded, bool IsConfigured);
