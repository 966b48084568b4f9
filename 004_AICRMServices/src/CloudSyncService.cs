/*
 * Keeps the local SQLite database as the working copy and moves it, the business-card images and
 * two shared settings to and from a vault folder through ICloudVault. CheckoutAsync runs first and
 * picks the mode: read-only when another device holds a lock whose heartbeat is fresh, blocked
 * when the vault schema is newer than this app knows, otherwise it pulls everything and writes its
 * own lock. While the mode is Normal, HeartbeatAsync keeps the lock alive, and CheckpointAsync or
 * CheckinAsync push through one serialized core that first checks lock ownership and generation.
 * The generation this device last saw is persisted in settings. A local database that would be
 * lost is copied into a conflicts folder first.
 */
using System.Reflection;
using AI_CRM.Core.Domain.Entities;
using AI_CRM.Core.Domain.Results;
using AI_CRM.Core.Interfaces;
using AI_CRM.Core.Services;
using AI_CRM.Data;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace AI_CRM.Services;

/// <summary>
/// ローカル正本 + クラウド保管庫方式のクラウド同期サービス。
/// ローカル正本を維持し、共有フォルダは受け渡し場所として使う。起動時にロックが空（または期限切れ）ならチェックアウト、
/// 他端末がロック中なら読み取り専用で作業し、終了時にチェックインする。
/// </summary>
public sealed class CloudSyncService : ICloudSyncService
{
    /// <summary>Settings に保存するキー群。</summary>
    private const string SettingEnabled = "cloud_sync_enabled";
    private const string SettingVaultPath = "cloud_vault_path";
    private const string SettingDeviceName = "cloud_device_name";
    private const string SettingLockTimeoutMinutes = "cloud_lock_timeout_minutes";
    /// <summary>
    /// Holds the vault generation this device last pulled or pushed; it is compared with the vault
    /// meta generation on every checkout and push.
    /// </summary>
    private const string SettingLocalGeneration = "cloud_local_generation";

    /// <summary>ロック残存のデフォルト許容時間。</summary>
    private const int DefaultLockTimeoutMinutes = 5;

    /// <summary>端末間で共有する settings キー。</summary>
    private static readonly string[] SharedSettingKeys = { "segment_list", "rank_list" };
    /// <summary>
    /// Read only as a fallback name for the lock owner when nobody is signed in.
    /// </summary>
    private const string SettingLastSignInUser = "team_last_signin_user";

    private readonly ICloudVault _vault;
    private readonly ISecureSettingsService _settings;
    private readonly IMachineIdentityService _machine;
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly ICurrentUserService _currentUser;

    /// <summary>
    /// Guards only the swap of the _status reference. Every update in this class builds a new
    /// CloudSyncStatus instead of changing fields in place.
    /// </summary>
    private readonly object _statusLock = new();
    private CloudSyncStatus _status = new() { Mode = CloudSyncMode.Disabled };

    /// <summary>チェックイン（ローカル DB をスナップショットして保管庫へ書き戻す）の排他ロック。</summary>
    private readonly SemaphoreSlim _pushLock = new(1, 1);

    public CloudSyncService(ICloudVault vault, ISecureSettingsService settings,
        IMachineIdentityService machine, IServiceScopeFactory scopeFactory, ICurrentUserService currentUser)
    {
        _vault = vault;
        _settings = settings;
        _machine = machine;
        _scopeFactory = scopeFactory;
        _currentUser = currentUser;
    }

    /// <summary>現在のクラウド同期状態を取得する（スレッドセーフ）。</summary>
    public CloudSyncStatus Status
    {
        get { lock (_statusLock) { return _status; } }
    }

    /// <summary>状態を丸ごと差し替えて更新する。</summary>
    private void SetStatus(CloudSyncStatus status)
    {
        lock (_statusLock) { _status = status; }
    }

    /// <summary>
    /// True only when the flag reads "true" in any letter case and the vault path is not blank. A
    /// missing path alone turns syncing off.
    /// </summary>
    private bool IsEnabled =>
        string.Equals(_settings.Get(SettingEnabled), "true", StringComparison.OrdinalIgnoreCase)
        && !string.IsNullOrWhiteSpace(_settings.Get(SettingVaultPath));

    private string VaultRoot => _settings.Get(SettingVaultPath) ?? string.Empty;

    /// <summary>
    /// Compared with VaultLock.DeviceId to tell this device's lock from another device's lock.
    /// </summary>
    private string DeviceId => _machine.GetFingerprint();

    /// <summary>端末名（未設定は <see cref="Environment.MachineName"/>）。ロックの作成者ラベル。</summary>
    private string DeviceName =>
        _settings.Get(SettingDeviceName) is { } name && !string.IsNullOrWhiteSpace(name) ? name : Environment.MachineName;

    /// <summary>現在のユーザーの表示名。未ログインならエントリ画面で前回ログインしたユーザー名を使用。</summary>
    private string? LockUserName =>
        _currentUser.CurrentUser?.DisplayName is { } n && !string.IsNullOrWhiteSpace(n) ? n
        : _settings.Get(SettingLastSignInUser) is { } last && !string.IsNullOrWhiteSpace(last) ? last
        : null;

    /// <summary>
    /// For example, a stored "10" gives 10 minutes. Null, "abc", "0" or a negative value all fall
    /// back to 5 minutes.
    /// </summary>
    private TimeSpan LockTimeout =>
        int.TryParse(_settings.Get(SettingLockTimeoutMinutes), out var m) && m > 0
            ? TimeSpan.FromMinutes(m)
            : TimeSpan.FromMinutes(DefaultLockTimeoutMinutes);

    /// <summary>
    /// Falls back to "0.0.0" when the assembly has no version; the value is written into the lock
    /// and the meta.
    /// </summary>
    private static string AppVersion => Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "0.0.0";

    /// <summary>ローカル DB の絶対パス。</summary>
    private static string LocalDbPath => Path.Combine(AppDataPath.GetDir(), "aicrm.db");

    /// <summary>ローカル名刺画像ルートの絶対パス。</summary>
    private static string LocalImageRoot => BusinessCardImagePaths.ImageRoot;

    /// <summary>アプリが知っているマイグレーション一覧（昇順）を取得する。</summary>
    private IReadOnlyList<string> GetKnownMigrations()
    {
        // AppDbContext is resolved in a short-lived scope that is disposed on return, so no
        // context outlives this call.
        using var scope = _scopeFactory.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<AppDbContext>();
        // GetMigrations lists the migrations defined in the app's assembly, not the ones applied
        // to the database file.
        return db.Database.GetMigrations().ToList();
    }

    /// <summary>この端末のアプリが知っている最新のマイグレーションIDを返す（無ければ空文字）。</summary>
    private string GetCurrentSchemaMigrationId()
    {
        // Written into the vault meta on each push, so other devices can run the version guard
        // against it.
        return GetKnownMigrations().LastOrDefault() ?? string.Empty;
    }

    /// <summary>
    /// Returns the status it also stores. IO, access and timeout errors become ReadOnly with an
    /// error message; other exceptions propagate to the caller.
    /// </summary>
    public async Task<CloudSyncStatus> CheckoutAsync(IProgress<(int done, int total)>? progress = null, CancellationToken ct = default)
    {
        if (!IsEnabled)
        {
            var disabled = new CloudSyncStatus { Mode = CloudSyncMode.Disabled };
            SetStatus(disabled);
            return disabled;
        }

        var vaultRoot = VaultRoot;

        // クラウド同期アプリ（Google ドライブ / OneDrive 等）の準備が終わるまで共有フォルダへ
        // 到達できないことがあるため、最大 15 秒まで到達を待ってから判定する。
        if (!await WaitForReachableAsync(vaultRoot, TimeSpan.FromSeconds(15), ct).ConfigureAwait(false))
        {
            var unreachable = new CloudSyncStatus
            {
                Mode = CloudSyncMode.Disabled,
                LastError = "クラウド保管庫に到達できません: " + vaultRoot +
                    "\nクラウド同期アプリ（Google ドライブ / OneDrive 等）が起動・同期完了しているか確認し、少し待ってからアプリを再起動してください。"
            };
            SetStatus(unreachable);
            return unreachable;
        }

        try
        {
            var existing = await _vault.ReadLockAsync(vaultRoot, ct).ConfigureAwait(false);
            // A lock counts as held by another device only when it exists, names a different
            // device, and its heartbeat is no older than LockTimeout. With a 5-minute timeout, a
            // heartbeat 3 minutes old blocks, while one 6 minutes old is taken over. This device's
            // own lock is always taken over.
            var heldByOther = existing is not null
                && existing.DeviceId != DeviceId
                && !(DateTime.UtcNow - existing.HeartbeatAtUtc > LockTimeout);

            if (heldByOther)
            {
                // 読み取り専用モード：保管庫からDBをダウンロード（チェックアウトはしない）
                await _vault.PullDbAsync(vaultRoot, LocalDbPath, ct).ConfigureAwait(false);
                // Shared settings are pulled in read-only mode too, so lists stay in line with the
                // lock holder.
                await PullSharedSettingsAsync(vaultRoot, ct).ConfigureAwait(false);
                var readOnly = new CloudSyncStatus
                {
                    Mode = CloudSyncMode.ReadOnly,
                    HeldByOther = true,
                    LockInfo = existing,
                    LastSyncedAtUtc = DateTime.UtcNow
                };
                SetStatus(readOnly);
                return readOnly;
            }

            // バージョンガード：保管庫のスキーマがこの端末の知らないマイグレーションなら中止する。
            var meta = await _vault.ReadMetaAsync(vaultRoot, ct).ConfigureAwait(false);
            // A null or empty migration id passes, so a vault that has no meta yet can be checked
            // out. Only an id missing from this app's list blocks.
            if (!string.IsNullOrEmpty(meta?.SchemaMigrationId)
                && !GetKnownMigrations().Contains(meta.SchemaMigrationId))
            {
                var blocked = new CloudSyncStatus
                {
                    Mode = CloudSyncMode.Blocked,
                    LastError = "共有フォルダのデータが、このパソコンのえにしより新しい形式で保存されています。このパソコンのえにしを最新版に更新してください。また、同じ共有フォルダを使っている他のパソコンも、すべて最新版に更新する必要があります。"
                };
                SetStatus(blocked);
                return blocked;
            }

            // チェックアウト（引き継ぎで自分のロックを書き換える場合も含め、必ず取得する）
            long vaultGeneration = meta?.Generation ?? 0L;
            // A missing or unparsable setting reads as 0.
            long localGeneration = GetStoredLocalGeneration();
            // For example, local 3 against vault 0 means this device holds data the vault never
            // saw, so the file is copied aside before the pull overwrites it.
            if (File.Exists(LocalDbPath) && localGeneration > vaultGeneration)
            {
                // ローカルに未コミットの実データがある。上書き前に退避する。
                StashConflict(LocalDbPath, "uncommitted-local-db");
            }

            // ローカル DB を上書きする前に、プールに残っている SQLite 接続を破棄してハンドルを解放する。
            SqliteConnection.ClearAllPools();
            // The pull replaces the local database, so it must follow the pool clear.
            await _vault.PullDbAsync(vaultRoot, LocalDbPath, ct).ConfigureAwait(false);
            await PullSharedSettingsAsync(vaultRoot, ct).ConfigureAwait(false);
            var lockModel = new VaultLock(DeviceId, DeviceName, DeviceName, DateTime.UtcNow, DateTime.UtcNow, AppVersion, LockUserName);
            // The lock is written only after the pull succeeds, so a failed pull leaves no lock
            // claiming this device.
            await _vault.WriteLockAsync(vaultRoot, lockModel, ct).ConfigureAwait(false);
            // Sets the local baseline equal to the vault's, so the next push passes the generation
            // check and writes vault generation + 1.
            SetStoredLocalGeneration(vaultGeneration);

            var normal = new CloudSyncStatus
            {
                Mode = CloudSyncMode.Normal,
                HeldByOther = false,
                LockInfo = lockModel,
                LastSyncedAtUtc = DateTime.UtcNow
            };
            SetStatus(normal);
            return normal;
        }
        catch (IOException ex) { return CheckoutFailed(ex); }
        catch (UnauthorizedAccessException ex) { return CheckoutFailed(ex); }
        catch (TimeoutException ex) { return CheckoutFailed(ex); }
    }

    /// <summary>
    /// 保管庫へ到達できるまで 500 ミリ秒間隔で確認する。
    /// <paramref name="timeout"/> 経過しても到達できなければ false を返す。
    /// </summary>
    private async Task<bool> WaitForReachableAsync(string vaultRoot, TimeSpan timeout, CancellationToken ct)
    {
        // The first check runs at once, with no delay.
        if (_vault.EnsureReachable(vaultRoot))
        {
            return true;
        }
        var deadline = DateTime.UtcNow + timeout;
        // With a 15-second timeout there are about 30 retries, 500 ms apart.
        while (DateTime.UtcNow < deadline)
        {
            try
            {
                await Task.Delay(TimeSpan.FromMilliseconds(500), ct).ConfigureAwait(false);
            }
            catch (TaskCanceledException)
            {
                // Cancellation is reported as unreachable instead of being thrown, so the caller
                // takes its unreachable branch.
                return false;
            }
            if (_vault.EnsureReachable(vaultRoot))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>保管庫の共有設定をローカル設定に反映する（チェックアウト時）。</summary>
    private async Task PullSharedSettingsAsync(string vaultRoot, CancellationToken ct)
    {
        var shared = await _vault.ReadSharedSettingsAsync(vaultRoot, ct).ConfigureAwait(false);
        // No shared-settings file in the vault leaves the local settings untouched.
        if (shared is null)
        {
            return;
        }
        foreach (var key in SharedSettingKeys)
        {
            // Only keys in SharedSettingKeys are applied. Other vault keys and null values are
            // ignored, and local keys missing from the vault keep their values.
            if (shared.TryGetValue(key, out var value) && value is not null)
            {
                _settings.Set(key, value);
            }
        }
    }

    /// <summary>ローカルの共有対象設定を保管庫へ書き戻す（チェックイン/チェックポイント時）。</summary>
    private async Task PushSharedSettingsAsync(string vaultRoot, CancellationToken ct)
    {
        var dict = new Dictionary<string, string>();
        foreach (var key in SharedSettingKeys)
        {
            var value = _settings.Get(key);
            // Empty or missing local values are left out, so they never erase a value already in
            // the vault.
            if (!string.IsNullOrEmpty(value))
            {
                dict[key] = value;
            }
        }

        // When every key is empty, nothing is written and the vault file stays as it was.
        if (dict.Count > 0)
        {
            await _vault.WriteSharedSettingsAsync(vaultRoot, dict, ct).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// A failed checkout leaves the mode at ReadOnly without lock info, so pushes and heartbeats
    /// skip it until another checkout.
    /// </summary>
    private CloudSyncStatus CheckoutFailed(Exception ex)
    {
        var status = new CloudSyncStatus
        {
            Mode = CloudSyncMode.ReadOnly,
            LastError = $"クラウド同期のチェックアウトに失敗しました: {ex.Message}"
        };
        SetStatus(status);
        return status;
    }

    public Task CheckinAsync(IProgress<(int done, int total)>? progress = null, CancellationToken ct = default) =>
        PushToVaultAsync(releaseLock: true, progress, ct);

    /// <summary>
    /// Pushes like CheckinAsync but keeps and refreshes the lock, so this device stays in Normal
    /// mode.
    /// </summary>
    public Task CheckpointAsync(IProgress<(int done, int total)>? progress = null, CancellationToken ct = default) =>
        PushToVaultAsync(releaseLock: false, progress, ct);

    /// <summary>
    /// 管理者による復元後、復元した DB を保管庫へ公開する。保管庫の現在の generation を
    /// ローカルの基準として受け入れ、ロックを取得してからチェックポイントを実行する。
    /// </summary>
    public async Task PublishRestoredDbAsync(IProgress<(int done, int total)>? progress = null, CancellationToken ct = default)
    {
        // Unlike CheckoutAsync, this throws IOException when the vault is unreachable, instead of
        // returning a status.
        if (!IsEnabled)
        {
            return;
        }

        var vaultRoot = VaultRoot;

        // 一時的な到達失敗で中止しないよう、最大 15 秒待つ。
        if (!await WaitForReachableAsync(vaultRoot, TimeSpan.FromSeconds(15), ct).ConfigureAwait(false))
        {
            throw new IOException("クラウド保管庫に到達できません: " + vaultRoot +
                "\nクラウド同期アプリ（Google ドライブ / OneDrive 等）が起動・同期完了しているか確認してください。");
        }

        var meta = await _vault.ReadMetaAsync(vaultRoot, ct).ConfigureAwait(false);
        long vaultGeneration = meta?.Generation ?? 0L;
        // Taking the vault generation as the local baseline makes the following push pass the
        // generation check, so the restored database replaces whatever the vault holds.
        SetStoredLocalGeneration(vaultGeneration);

        var lockModel = new VaultLock(DeviceId, DeviceName, DeviceName, DateTime.UtcNow, DateTime.UtcNow, AppVersion, LockUserName);
        // The current lock is not read first; this device's lock replaces any lock already there.
        await _vault.WriteLockAsync(vaultRoot, lockModel, ct).ConfigureAwait(false);
        // The mode must be Normal before the checkpoint, because PushToVaultCoreAsync returns at
        // once in any other mode.
        SetStatus(new CloudSyncStatus
        {
            Mode = CloudSyncMode.Normal,
            HeldByOther = false,
            LockInfo = lockModel,
            LastSyncedAtUtc = DateTime.UtcNow
        });

        await CheckpointAsync(progress, ct).ConfigureAwait(false);
    }

    /// <summary>チェックポイント/チェックインを <see cref="_pushLock"/> で直列化して実行するファサード。</summary>
    private async Task PushToVaultAsync(bool releaseLock, IProgress<(int done, int total)>? progress, CancellationToken ct)
    {
        // Only one push runs at a time. A later call waits here, and cancelling while waiting
        // throws before any work is done.
        await _pushLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            await PushToVaultCoreAsync(releaseLock, progress, ct).ConfigureAwait(false);
        }
        finally
        {
            // Released in finally, so an exception from the core does not leave later pushes
            // waiting forever.
            _pushLock.Release();
        }
    }

    /// <summary>
    /// チェックポイント（<paramref name="releaseLock"/> = false）とチェックイン（true）の共通実体。
    /// ローカル DB・名刺画像・共有設定を保管庫へ書き戻し、成功後に世代を進める。
    /// </summary>
    private async Task PushToVaultCoreAsync(bool releaseLock, IProgress<(int done, int total)>? progress, CancellationToken ct)
    {
        // ReadOnly, Blocked and Disabled all return silently, so a device that did not check out
        // never writes to the vault.
        if (!IsEnabled || Status.Mode != CloudSyncMode.Normal)
        {
            return;
        }

        var vaultRoot = VaultRoot;
        if (!_vault.EnsureReachable(vaultRoot))
        {
            // The mode and lock info are kept, so a later checkpoint can retry once the vault is
            // reachable again.
            SetStatus(new CloudSyncStatus
            {
                Mode = Status.Mode,
                LockInfo = Status.LockInfo,
                LastError = "同期時に保管庫へ到達できませんでした: " + vaultRoot
            });
            return;
        }

        try
        {
            var existing = await _vault.ReadLockAsync(vaultRoot, ct).ConfigureAwait(false);
            // A missing lock file does not stop the push; only a lock naming another device does.
            if (existing is not null && existing.DeviceId != DeviceId)
            {
                // 他端末がロックを取得している。ローカル DB を退避し、保管庫を上書きせずに中止する。
                StashConflict(LocalDbPath, "lock-lost-local-db");
                SetStatus(new CloudSyncStatus
                {
                    Mode = CloudSyncMode.Blocked,
                    HeldByOther = true,
                    LockInfo = existing,
                    LastError = "他端末がロックを取得していたため、ローカル変更を退避してチェックインを中止しました。"
                });
                return;
            }

            // ジェネレーション検査: 保管庫がローカルより新しければ書き戻し前に中止する。
            var currentMeta = await _vault.ReadMetaAsync(vaultRoot, ct).ConfigureAwait(false);
            long vaultGeneration = currentMeta?.Generation ?? 0L;
            long localGeneration = GetStoredLocalGeneration();
            // For example, vault 8 against local 7 means another device committed after this
            // device pulled. Equal values such as 7 and 7 go on to the push.
            if (vaultGeneration > localGeneration)
            {
                // 他端末がより新しいコミットをしている。
                StashConflict(LocalDbPath, "stale-generation-local-db");
                SetStatus(new CloudSyncStatus
                {
                    Mode = CloudSyncMode.Blocked,
                    LastError = "他端末がより新しい変更をコミットしているため、ローカル変更を退避してチェックインを中止しました。"
                });
                return;
            }

            // Pooled connections are cleared so the database file can be read for the push without
            // open handles.
            SqliteConnection.ClearAllPools();
            await _vault.PushDbAsync(vaultRoot, LocalDbPath, ct).ConfigureAwait(false);

            // 名刺画像の差分コピー。
            await _vault.PushImagesAsync(vaultRoot, LocalImageRoot, progress, ct).ConfigureAwait(false);
            // The database, then the images, then the settings are pushed. If any step throws, the
            // meta and the local generation stay unchanged, so a retry compares the same numbers.
            await PushSharedSettingsAsync(vaultRoot, ct).ConfigureAwait(false);

            // 書き戻しが成功した後だけメタデータの世代を進める。
            long nextGeneration = vaultGeneration + 1;
            // The meta records this app's newest migration and the new generation. For example,
            // vault 7 becomes 8, and the local setting is set to 8 so both sides agree.
            var meta = new VaultMeta(GetCurrentSchemaMigrationId(), AppVersion, nextGeneration, DeviceId, DateTime.UtcNow);
            await _vault.WriteMetaAsync(vaultRoot, meta, ct).ConfigureAwait(false);
            SetStoredLocalGeneration(nextGeneration);

            if (releaseLock)
            {
                // After the lock is deleted, the status becomes Disabled, so further checkpoints
                // and heartbeats do nothing until the next checkout.
                await _vault.DeleteLockAsync(vaultRoot, ct).ConfigureAwait(false);
                SetStatus(new CloudSyncStatus { Mode = CloudSyncMode.Disabled, LastSyncedAtUtc = DateTime.UtcNow });
            }
            else
            {
                // The first acquisition time is kept from the lock in the vault, then from the
                // status, and set to now only when neither has one. The heartbeat time is always
                // now.
                var refreshed = new VaultLock(
                    DeviceId,
                    DeviceName,
                    DeviceName,
                    existing?.AcquiredAtUtc ?? Status.LockInfo?.AcquiredAtUtc ?? DateTime.UtcNow,
                    DateTime.UtcNow,
                    AppVersion,
                    LockUserName);
                await _vault.WriteLockAsync(vaultRoot, refreshed, ct).ConfigureAwait(false);
                SetStatus(new CloudSyncStatus
                {
                    Mode = CloudSyncMode.Normal,
                    LockInfo = refreshed,
                    LastSyncedAtUtc = DateTime.UtcNow
                });
            }
        }
        catch (IOException ex)
        {
            CheckinFailed(ex);
            // The exception is rethrown after the error is recorded, so callers of checkin and
            // checkpoint see the failure.
            throw;
        }
        catch (UnauthorizedAccessException ex) { CheckinFailed(ex); throw; }
        catch (TimeoutException ex) { CheckinFailed(ex); throw; }
    }

    /// <summary>
    /// Keeps only the mode and clears the lock info and the last sync time in the stored status.
    /// </summary>
    private void CheckinFailed(Exception ex)
    {
        SetStatus(new CloudSyncStatus
        {
            Mode = Status.Mode,
            LastError = $"クラウド同期のチェックインに失敗しました: {ex.Message}"
        });
    }

    /// <summary>
    /// Pulls images only and never pushes them, so it also runs in ReadOnly mode. A blank vault
    /// path returns early, although IsEnabled is not checked here.
    /// </summary>
    public async Task SyncImagesAsync(IProgress<(int done, int total)>? progress = null, CancellationToken ct = default)
    {
        var mode = Status.Mode;
        if (mode is not (CloudSyncMode.Normal or CloudSyncMode.ReadOnly))
        {
            return;
        }

        var vaultRoot = VaultRoot;
        if (string.IsNullOrWhiteSpace(vaultRoot) || !_vault.EnsureReachable(vaultRoot))
        {
            return;
        }

        try
        {
            // Cancellation is swallowed below, so a cancelled sync leaves the status unchanged.
            await _vault.PullImagesAsync(vaultRoot, LocalImageRoot, progress, ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // 呼び出し側が止めた（画面を閉じた等）。取消を「画像同期失敗」として扱わない。
        }
        catch (IOException ex) { SetImageSyncError(ex); }
        catch (UnauthorizedAccessException ex) { SetImageSyncError(ex); }
        catch (TimeoutException ex) { SetImageSyncError(ex); }
    }

    /// <summary>名刺1件ぶんの画像が無ければ、その1件だけを保管庫から取りに行く。</summary>
    public async Task EnsureImageAvailableAsync(string relativeImagePath, CancellationToken ct = default)
    {
        if (!IsEnabled)
        {
            return;
        }

        var mode = Status.Mode;
        if (mode is not (CloudSyncMode.Normal or CloudSyncMode.ReadOnly))
        {
            return;
        }

        // 相対パスのみ扱う。絶対パスは外部パスとして取得しない。
        if (string.IsNullOrWhiteSpace(relativeImagePath) || Path.IsPathRooted(relativeImagePath))
        {
            return;
        }

        // An image already on disk costs no vault access.
        if (File.Exists(BusinessCardImagePaths.ResolvePath(relativeImagePath)))
        {
            return;
        }

        var vaultRoot = VaultRoot;
        if (string.IsNullOrWhiteSpace(vaultRoot) || !_vault.EnsureReachable(vaultRoot))
        {
            return;
        }

        try
        {
            // Fetches just this one image into the local image root; failures are recorded below
            // rather than thrown.
            await _vault.PullImageAsync(vaultRoot, relativeImagePath, LocalImageRoot, ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
        }
        catch (IOException ex) { SetImageSyncError(ex); }
        catch (UnauthorizedAccessException ex) { SetImageSyncError(ex); }
        catch (TimeoutException ex) { SetImageSyncError(ex); }
    }

    /// <summary>
    /// Every field is copied over and only LastError changes, so an image failure never changes the
    /// mode or the lock.
    /// </summary>
    private void SetImageSyncError(Exception ex)
    {
        var current = Status;
        SetStatus(new CloudSyncStatus
        {
            Mode = current.Mode,
            HeldByOther = current.HeldByOther,
            LockInfo = current.LockInfo,
            LastSyncedAtUtc = current.LastSyncedAtUtc,
            LastError = $"名刺画像の同期に失敗しました: {ex.Message}"
        });
    }

    public async Task HeartbeatAsync(CancellationToken ct = default)
    {
        // Only a device in Normal mode refreshes a lock. Unreachable vaults and IO errors below
        // leave the status as it was until the next beat.
        if (!IsEnabled || Status.Mode != CloudSyncMode.Normal)
        {
            return;
        }
        var vaultRoot = VaultRoot;
        if (!_vault.EnsureReachable(vaultRoot))
        {
            return;
        }

        await _pushLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            if (Status.Mode != CloudSyncMode.Normal)
            {
                return;
            }
            var existing = await _vault.ReadLockAsync(vaultRoot, ct).ConfigureAwait(false);
            // A missing lock is re-created with now as the acquisition time, so this device keeps
            // ownership after the file disappears.
            if (existing is null || existing.DeviceId == DeviceId)
            {
                var refreshed = new VaultLock(
                    DeviceId,
                    DeviceName,
                    DeviceName,
                    existing?.AcquiredAtUtc ?? DateTime.UtcNow,
                    DateTime.UtcNow,
                    AppVersion,
                    LockUserName);
                await _vault.WriteLockAsync(vaultRoot, refreshed, ct).ConfigureAwait(false);
                // The last sync time is carried over because a heartbeat moves no data.
                SetStatus(new CloudSyncStatus { Mode = CloudSyncMode.Normal, LockInfo = refreshed, LastSyncedAtUtc = Status.LastSyncedAtUtc });
            }
            else
            {
                // Another device took the lock, for example after this device's heartbeat went
                // stale. Switching to ReadOnly makes later pushes return without writing.
                SetStatus(new CloudSyncStatus
                {
                    Mode = CloudSyncMode.ReadOnly,
                    HeldByOther = true,
                    LockInfo = existing,
                    LastError = "ロックが他端末に取得されました。読み取り専用に切り替えました。"
                });
            }
        }
        catch (IOException)
        {
            // ハートビート失敗は致命的ではない（次回成功で復帰）
        }
        catch (UnauthorizedAccessException)
        {
        }
        catch (TimeoutException)
        {
        }
        finally
        {
            _pushLock.Release();
        }
    }

    /// <summary>
    /// Deletes the lock whichever device owns it, without checking IsEnabled or changing this
    /// device's status.
    /// </summary>
    public async Task ForceUnlockAsync(CancellationToken ct = default)
    {
        var vaultRoot = VaultRoot;
        if (string.IsNullOrWhiteSpace(vaultRoot) || !_vault.EnsureReachable(vaultRoot))
        {
            return;
        }
        await _vault.DeleteLockAsync(vaultRoot, ct).ConfigureAwait(false);
    }

    /// <summary>この端末が最後に同期済みだった保管庫の generation。</summary>
    private long GetStoredLocalGeneration()
    {
        var raw = _settings.Get(SettingLocalGeneration);
        // An unparsable or missing value counts as generation 0.
        return long.TryParse(raw, out var value) ? value : 0L;
    }

    private void SetStoredLocalGeneration(long generation)
    {
        _settings.Set(SettingLocalGeneration, generation.ToString());
    }

    /// <summary>
    /// Copy failures are swallowed, so the caller's block or abort still goes ahead even when no
    /// copy was saved.
    /// </summary>
    private static void StashConflict(string localDbPath, string reason)
    {
        try
        {
            if (!File.Exists(localDbPath))
            {
                return;
            }

            // Copies are kept under LocalApplicationData, outside the vault, so they are never
            // synced to other devices.
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AI-CRM", "conflicts");
            Directory.CreateDirectory(dir);
            var stamp = DateTime.UtcNow.ToString("yyyyMMdd-HHmmss");
            // The name joins a UTC yyyyMMdd-HHmmss stamp, the reason and aicrm.db. Two copies with
            // the same reason in the same second share a name, and the later one overwrites the
            // earlier.
            var dest = Path.Combine(dir, $"{stamp}-{reason}-aicrm.db");
            File.Copy(localDbPath, dest, overwrite: true);
        }
        catch (IOException)
        {
            // 退避失敗で同期処理を止めない
        }
        catch (UnauthorizedAccessException)
        {
        }
    }
}
