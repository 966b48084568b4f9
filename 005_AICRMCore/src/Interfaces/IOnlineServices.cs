/*
 * Contracts of the licence check and feature gate, and of the services that talk to servers: licence
 * heartbeat and retrieval, subscription portal, manual link, update check, mail relay and SMTP setup.
 */
using AI_CRM.Core.Domain.Enums;
using AI_CRM.Core.Domain.Results;
using AI_CRM.Core.Services;

namespace AI_CRM.Core.Interfaces;

/// <summary>ライセンスキーの検証と保存、試用期間の判定。</summary>
public interface ILicenseService
{
    /// <summary>保存済みキーを検証し直して現在の状態を返す（無効・未登録なら試用期間）。</summary>
    LicenseStatus GetStatus();
    /// <summary>キーを検証し、有効なら保存する。</summary>
    LicenseStatus Activate(string productKey);
    /// <summary>保存済みのキー（前後の空白を除く）。未登録なら null。</summary>
    string? GetActiveLicenseKey();
    /// <summary>キーを保存せずに検証する。</summary>
    LicenseStatus Validate(string productKey);
}

/// <summary>ライセンスのプラン階層と機能フラグによる機能の有効・無効。</summary>
public interface IFeatureGate
{
    LicenseTier CurrentTier { get; }
    /// <summary>
    /// This overload checks against the current licence. The overload taking a LicenseStatus lets a
    /// caller test a status, such as one from ILicenseService.Validate, before that key is saved.
    /// </summary>
    bool IsEnabled(FeatureKey feature);
    bool IsEnabled(FeatureKey feature, LicenseStatus status);
    /// <summary>
    /// This maps any LicenseStatus to its tier, so callers can work out the tier for a status that
    /// is not the current one.
    /// </summary>
    LicenseTier ResolveTier(LicenseStatus status);
}

/// <summary>ライセンスサーバーへの定期確認（失効・猶予期限の更新）。</summary>
public interface ILicenseHeartbeatService
{
    /// <summary>
    /// Unreachable is kept apart from Revoked, so a failed connection is never reported as a
    /// revoked key.
    /// </summary>
    Task<HeartbeatOutcome> CheckAsync(CancellationToken cancellationToken = default);
}

/// <summary>メールアドレスと確認コードによるライセンスキーの取得。</summary>
public interface ILicenseRetrievalService
{
    /// <summary>
    /// Retrieval is two steps. First call RequestCodeAsync with the address, then call
    /// RedeemCodeAsync with the same address and the code the user received.
    /// </summary>
    Task<RetrievalResult> RequestCodeAsync(string email, CancellationToken ct = default);
    Task<RetrievalResult> RedeemCodeAsync(string email, string code, CancellationToken ct = default);
}

/// <summary>サブスクリプション管理ページの URL 取得。</summary>
public interface ISubscriptionPortalService
{
    Task<PortalResult> GetPortalUrlAsync();
}

/// <summary>操作マニュアルの URL 取得（契約中・試用中のみ）。</summary>
public interface IManualLinkService
{
    Task<ManualLinkResult> GetManualUrlAsync(CancellationToken cancellationToken = default);
}

/// <summary>新しいバージョンの確認。</summary>
public interface IUpdateService
{
    /// <summary>
    /// The running version is supplied by the caller, not read here.
    /// </summary>
    Task<UpdateCheckResult> CheckForUpdatesAsync(Version current);
    /// <summary>リリース一覧ページの URL。</summary>
    string ReleasesPageUrl { get; }
}

/// <summary>集約サーバー経由のメール中継。</summary>
public interface IMailRelayClient
{
    /// <summary>
    /// Callers can check IsConfiguredAsync before SendAsync.
    /// </summary>
    Task<bool> IsConfiguredAsync(CancellationToken ct = default);
    Task<MailRelayStatus> GetStatusAsync(CancellationToken ct = default);
    Task<IReadOnlyList<MailSuppression>> GetSuppressionsAsync(CancellationToken ct = default);
    /// <summary>
    /// Both html and text are nullable, so a message can carry an HTML body, a plain-text body, or
    /// both.
    /// </summary>
    Task<MailRelaySendResult> SendAsync(
        string to,
        string subject,
        string? html,
        string? text,
        CancellationToken ct = default);
}

/// <summary>送信 SMTP の自動設定とテスト送信。</summary>
public interface ISmtpSetupService
{
    /// <summary>
    /// username is optional beside the address and password. Progress is reported as text messages
    /// while the auto-setup runs.
    /// </summary>
    Task<SmtpAutoSetupResult> AutoConfigureAsync(
        string email,
        string password,
        string? username = null,
        IProgress<string>? progress = null,
        CancellationToken ct = default);
    /// <summary>
    /// This takes explicit server settings, so a configuration can be tested by sending to the
    /// given address. The footer is optional.
    /// </summary>
    Task<SmtpCheckResult> SendTestAsync(
        SmtpServerSettings settings,
        string fromName,
        string fromEmail,
        string to,
        EmailFooterSettings? footer = null,
        CancellationToken ct = default);
}
