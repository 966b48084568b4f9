/*
 * Contracts of syncing with the outside: the cloud vault (a synced shared folder holding the
 * database, card images, the lock and shared settings), the sync service above it, the hydrator
 * that fetches cloud placeholders, the folder finder with its health check, and the Google and
 * Apple contact syncs.
 */
using AI_CRM.Core.Domain.Entities;
using AI_CRM.Core.Domain.Enums;
using AI_CRM.Core.Domain.Results;

namespace AI_CRM.Core.Interfaces;

/// <summary>ローカル正本とクラウド保管庫のあいだの同期（ロックで書き込み端末を 1 台にする）。</summary>
public interface ICloudSyncService
{
    /// <summary>
    /// Callers can read Status at any time. CheckoutAsync also returns the status it reached, such
    /// as read-only when another machine holds the lock.
    /// </summary>
    CloudSyncStatus Status { get; }
    /// <summary>ロックが空なら取得して保管庫の DB を取り込む。他端末が使用中なら読み取り専用。</summary>
    Task<CloudSyncStatus> CheckoutAsync(IProgress<(int done, int total)>? progress = null, CancellationToken ct = default);
    /// <summary>保管庫へ書き戻してロックを手放す。</summary>
    Task CheckinAsync(IProgress<(int done, int total)>? progress = null, CancellationToken ct = default);
    /// <summary>ロックを保ったまま保管庫へ書き戻す。</summary>
    Task CheckpointAsync(IProgress<(int done, int total)>? progress = null, CancellationToken ct = default);
    /// <summary>管理者が復元した DB を保管庫へ公開する。</summary>
    Task PublishRestoredDbAsync(IProgress<(int done, int total)>? progress = null, CancellationToken ct = default);
    /// <summary>
    /// SyncImagesAsync moves all card images with progress. EnsureImageAvailableAsync fetches one
    /// image by a path relative to the image root, the form IBusinessCardImageStore.SaveCropped
    /// returns.
    /// </summary>
    Task SyncImagesAsync(IProgress<(int done, int total)>? progress = null, CancellationToken ct = default);
    /// <summary>
    /// Callers pass a path relative to the image root, not an absolute path.
    /// </summary>
    Task EnsureImageAvailableAsync(string relativeImagePath, CancellationToken ct = default);
    /// <summary>この PC がロックを持つ（Normal）間、ロックの時刻を更新する。</summary>
    Task HeartbeatAsync(CancellationToken ct = default);
    /// <summary>どの端末のロックでも削除する。</summary>
    Task ForceUnlockAsync(CancellationToken ct = default);
}

/// <summary>保管庫フォルダとのファイルの受け渡し。</summary>
public interface ICloudVault
{
    /// <summary>フォルダがあれば true（作らない。例外も投げない）。</summary>
    bool EnsureReachable(string vaultRoot);
    /// <summary>
    /// This has the same shape as ICloudFileHydrator.EnsureHydratedAsync: wait up to timeout for a
    /// placeholder's content to arrive locally.
    /// </summary>
    Task EnsureHydratedAsync(string path, TimeSpan timeout, CancellationToken ct = default);
    /// <summary>
    /// Every vault call takes the vault root explicitly. PullDbAsync and PushDbAsync copy between
    /// that root and the given local database path.
    /// </summary>
    Task PullDbAsync(string vaultRoot, string localDbPath, CancellationToken ct = default);
    Task PushDbAsync(string vaultRoot, string localDbPath, CancellationToken ct = default);
    /// <summary>
    /// Bulk image transfers report (done, total) progress and pair with PullImageAsync for a single
    /// relative path.
    /// </summary>
    Task PullImagesAsync(
        string vaultRoot,
        string localImageRoot,
        IProgress<(int done, int total)>? progress = null,
        CancellationToken ct = default);
    Task PushImagesAsync(
        string vaultRoot,
        string localImageRoot,
        IProgress<(int done, int total)>? progress = null,
        CancellationToken ct = default);
    Task PullImageAsync(string vaultRoot, string relativePath, string localImageRoot, CancellationToken ct = default);
    /// <summary>
    /// The lock result is nullable, so callers must handle a vault with no lock.
    /// </summary>
    Task<VaultLock?> ReadLockAsync(string vaultRoot, CancellationToken ct = default);
    /// <summary>
    /// WriteLockAsync and DeleteLockAsync are what the checkout, heartbeat, check-in and
    /// force-unlock steps of ICloudSyncService rest on.
    /// </summary>
    Task WriteLockAsync(string vaultRoot, VaultLock @lock, CancellationToken ct = default);
    Task DeleteLockAsync(string vaultRoot, CancellationToken ct = default);
    /// <summary>
    /// Vault metadata is read as a nullable VaultMeta, so a vault without metadata must be handled.
    /// </summary>
    Task<VaultMeta?> ReadMetaAsync(string vaultRoot, CancellationToken ct = default);
    Task WriteMetaAsync(string vaultRoot, VaultMeta meta, CancellationToken ct = default);
    /// <summary>
    /// Shared settings are a string-to-string map. The read result is nullable, while the write
    /// takes a read-only map of values.
    /// </summary>
    Task<IReadOnlyDictionary<string, string>?> ReadSharedSettingsAsync(string vaultRoot, CancellationToken ct = default);
    Task WriteSharedSettingsAsync(
        string vaultRoot,
        IReadOnlyDictionary<string, string> values,
        CancellationToken ct = default);
}

/// <summary>クラウド上にしか実体の無いファイル（プレースホルダ）をローカルに取得させる。</summary>
public interface ICloudFileHydrator
{
    /// <summary>実体が揃うまで待つ。timeout を過ぎたら TimeoutException。</summary>
    Task EnsureHydratedAsync(string path, TimeSpan timeout, CancellationToken ct);
}

/// <summary>保管庫に使うクラウドフォルダ（OneDrive など）の検出と診断。</summary>
public interface ICloudFolderService
{
    /// <summary>この PC で見つかったクラウド同期フォルダ。</summary>
    IEnumerable<CloudFolderCandidate> DetectCandidates();
    /// <summary>rootPath の中の既存の保管庫のパス。無ければ null。</summary>
    string? FindExistingVault(string rootPath);
    /// <summary>フォルダが保管庫として使えるかを診断する。</summary>
    CloudFolderHealth CheckHealth(string path);
}

/// <summary>保管庫フォルダの診断結果。</summary>
public sealed record CloudFolderHealth(HealthLevel Level, IReadOnlyList<string> Messages);

/// <summary>iCloud 連絡先（CardDAV）との同期。</summary>
public interface IAppleContactsService
{
    bool IsAuthenticated { get; }
    string? AuthenticatedAppleId { get; }
    /// <summary>
    /// AuthorizeAsync takes an Apple ID with an app password. TryRestoreAuthAsync reports failure
    /// as false, and Revoke is synchronous.
    /// </summary>
    Task AuthorizeAsync(string appleId, string appPassword, CancellationToken cancellationToken = default);
    /// <summary>渡された資格情報で連携状態を復元する。できなければ false。</summary>
    Task<bool> TryRestoreAuthAsync(string appleId, string appPassword);
    void Revoke();
    /// <summary>
    /// Customers are passed in, and progress is reported as (current, total).
    /// </summary>
    Task<AppleSyncResult> SyncCustomersAsync(
        IEnumerable<Customer> customers,
        IProgress<(int current, int total)>? progress = null,
        CancellationToken cancellationToken = default);
}

/// <summary>Google 連絡先との同期。</summary>
public interface IGoogleContactsService
{
    bool IsAuthenticated { get; }
    string? AuthenticatedEmail { get; }
    /// <summary>
    /// AuthorizeAsync takes an OAuth client id and secret. TryRestoreAuthAsync uses the same pair
    /// with the saved token and reports failure as false.
    /// </summary>
    Task AuthorizeAsync(string clientId, string clientSecret, CancellationToken cancellationToken = default);
    /// <summary>保存済みのトークンから認証を復元する。できなければ false。</summary>
    Task<bool> TryRestoreAuthAsync(string clientId, string clientSecret);
    void Revoke();
    /// <summary>
    /// Customers are passed in, and progress is reported as (done, total).
    /// </summary>
    Task<GoogleSyncResult> SyncCustomersAsync(
        IEnumerable<Customer> customers,
        IProgress<(int done, int total)>? progress = null,
        CancellationToken cancellationToken = default);
}
