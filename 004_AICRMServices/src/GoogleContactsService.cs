/*
 * Syncs CRM customers to the signed-in user's contacts through the People API client that
 * AuthorizeAsync or TryRestoreAuthAsync builds and keeps in fields; SyncCustomersAsync throws
 * until one of them succeeds. A sync fetches every contact once into an e-mail index and a
 * resource-name index. Each customer is then resolved against those indexes, updated or created,
 * and its resource name is written back to the repository. Photo upload and tag collection follow
 * for that customer. After the loop, tags become contact groups and their members are added in
 * chunks. Every API call passes through ExecuteWithRetryAsync, which retries with exponential
 * backoff.
 */
using System.IO;
using System.Net;
using AI_CRM.Core.Domain.Entities;
using AI_CRM.Core.Interfaces;
using Google;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Http;
using Google.Apis.PeopleService.v1;
using Google.Apis.PeopleService.v1.Data;
using Google.Apis.Services;
using Google.Apis.Util.Store;
using Microsoft.Extensions.DependencyInjection;
using EmailAddress = Google.Apis.PeopleService.v1.Data.EmailAddress;
using PhoneNumber = Google.Apis.PeopleService.v1.Data.PhoneNumber;

namespace AI_CRM.Services;

/// <summary>
/// Holds sign-in state between calls, so one instance must stay alive from authorization to sync.
/// </summary>
public class GoogleContactsService : IGoogleContactsService
{
    /// <summary>
    /// Cleared to empty by Revoke, along with the stored sign-in e-mail.
    /// </summary>
    private const string SyncTokenKey = "google_contacts_sync_token";
    /// <summary>
    /// Read once per customer and compared ignoring case, so an unset value takes the default
    /// branch.
    /// </summary>
    private const string PhotoSyncModeKey = "contact_photo_sync_mode";   // always | none | それ以外＝既定写真のときのみ
    /// <summary>
    /// Read once per sync, after the customer loop, so a change takes effect on the next sync.
    /// </summary>
    private const string TagLabelSyncKey = "google_tag_label_sync";      // "1" = ON / 未設定 = ON / それ以外 = OFF
    /// <summary>
    /// For example, 250 members of one tag are sent as blocks of 100, 100 and 50.
    /// </summary>
    private const int MemberModifyChunkSize = 100;                      // メンバー追加1回あたりの件数

    // People API v1: contacts スコープに userinfo スコープを加えてメールアドレスを取得する
    private static readonly string[] _scopes =
    [
        PeopleServiceService.Scope.Contacts,
        "https://www.googleapis.com/auth/userinfo.profile",
        "https://www.googleapis.com/auth/userinfo.email",
    ];

    /// <summary>
    /// Stores the client id and secret, the signed-in e-mail and the sync option keys.
    /// </summary>
    private readonly ISecureSettingsService _settings;

    // WHY: 長寿命の DbContext を握り続けないよう、同期のたびに Scope を生成し、終了時に Dispose する。
    private readonly IServiceScopeFactory _scopeFactory;

    /// <summary>
    /// Set together with _service by both sign-in paths and cleared by Revoke; IsAuthenticated
    /// needs both to be set.
    /// </summary>
    private UserCredential? _credential;
    private PeopleServiceService? _service;

    public bool IsAuthenticated => _credential is not null && _service is not null;
    /// <summary>
    /// Comes from the profile on interactive sign-in and from settings on restore; set to null by
    /// Revoke.
    /// </summary>
    public string? AuthenticatedEmail { get; private set; }

    // 名刺画像から連絡先の写真（正方形）を生成する。未注入なら写真同期だけスキップ。
    private readonly IContactPhotoBuilder? _photoBuilder;

    /// <summary>
    /// The photo builder is optional; without it every customer skips the photo step.
    /// </summary>
    public GoogleContactsService(ISecureSettingsService settings, IServiceScopeFactory scopeFactory,
        IContactPhotoBuilder? photoBuilder = null)
    {
        _settings = settings;
        _scopeFactory = scopeFactory;
        _photoBuilder = photoBuilder;
    }

    /// <summary>
    /// Interactive sign-in. It uses the same token folder and "user" key as TryRestoreAuthAsync, so
    /// a token saved here is what a later restore reads back.
    /// </summary>
    public async Task AuthorizeAsync(string clientId, string clientSecret, CancellationToken cancellationToken = default)
    {
        var tokenPath = Path.Combine(AI_CRM.Core.Services.AppDataPath.GetDir(), "google-token");
        // Reuses a token already stored in the folder; if none is present, the broker runs the
        // browser consent flow.
        var credential = await GoogleWebAuthorizationBroker.AuthorizeAsync(
            new ClientSecrets { ClientId = clientId, ClientSecret = clientSecret },
            _scopes,
            "user",
            cancellationToken,
            new FileDataStore(tokenPath, true));

        // Replaces any earlier credential and client, so a second sign-in switches accounts for
        // later syncs.
        _credential = credential;
        _service = new PeopleServiceService(new BaseClientService.Initializer
        {
            HttpClientInitializer = _credential,
            ApplicationName = "AI-CRM"
        });

        // People API v1 の正しいパス: people.get("people/me")
        var profileReq = _service.People.Get("people/me");
        // Only e-mail addresses are requested; the first becomes AuthenticatedEmail, or null if
        // the profile lists none.
        profileReq.PersonFields = "emailAddresses";
        var profile = await profileReq.ExecuteAsync(cancellationToken);
        AuthenticatedEmail = profile.EmailAddresses?.FirstOrDefault()?.Value;

        // Saved so the caller can pass the same client id and secret to TryRestoreAuthAsync on a
        // later start; a missing e-mail is stored as an empty string.
        _settings.Set("google_client_id", clientId);
        _settings.Set("google_client_secret", clientSecret);
        _settings.Set("google_auth_email", AuthenticatedEmail ?? string.Empty);
    }

    /// <summary>
    /// 保存済みのトークンから認証情報を復元する。トークン保存先が無ければ false を返す。
    /// 再度ログインせずに同期できるようにするためのもの。
    /// </summary>
    public async Task<bool> TryRestoreAuthAsync(string clientId, string clientSecret)
    {
        // Without client credentials it returns false before touching the disk or the network.
        if (string.IsNullOrEmpty(clientId) || string.IsNullOrEmpty(clientSecret)) return false;
        try
        {
            var tokenPath = Path.Combine(AI_CRM.Core.Services.AppDataPath.GetDir(), "google-token");
            // A missing folder means no token was ever saved or Revoke deleted it; returning here
            // keeps the broker from starting an interactive sign-in.
            if (!Directory.Exists(tokenPath)) return false;

            var credential = await GoogleWebAuthorizationBroker.AuthorizeAsync(
                new ClientSecrets { ClientId = clientId, ClientSecret = clientSecret },
                _scopes,
                "user",
                CancellationToken.None,
                new FileDataStore(tokenPath, true));

            _credential = credential;
            _service = new PeopleServiceService(new BaseClientService.Initializer
            {
                HttpClientInitializer = _credential,
                ApplicationName = "AI-CRM"
            });
            // Read from settings instead of fetching the profile, so it may be an empty string if
            // none was saved at sign-in.
            AuthenticatedEmail = _settings.Get("google_auth_email");
            return true;
        }
        catch
        {
            // Any failure gives false, and because the fields are only assigned after the broker
            // succeeds, an earlier sign-in state is left as it was.
            return false;
        }
    }

    public void Revoke()
    {
        // Blocks until the server-side revocation finishes, then clears local state. A failed
        // revocation (offline, or a token already revoked) still signs out locally.
        try { _credential?.RevokeTokenAsync(CancellationToken.None).Wait(); }
        catch (AggregateException) { }
        _credential = null;
        _service = null;
        AuthenticatedEmail = null;
        _settings.Set("google_auth_email", string.Empty);
        _settings.Set(SyncTokenKey, string.Empty);
        var tokenPath = Path.Combine(AI_CRM.Core.Services.AppDataPath.GetDir(), "google-token");
        // Deleting the folder makes the next TryRestoreAuthAsync return false.
        if (Directory.Exists(tokenPath)) Directory.Delete(tokenPath, recursive: true);
    }

    /// <summary>
    /// Counts are per customer: each one ends up added, updated or failed. Photo and label problems
    /// are only appended to the error list.
    /// </summary>
    public async Task<GoogleSyncResult> SyncCustomersAsync(
        IEnumerable<Customer> customers,
        IProgress<(int done, int total)>? progress = null,
        CancellationToken cancellationToken = default)
    {
        if (_service is null) throw new InvalidOperationException("Google認証が必要です");

        // The scope, and with it the repository, lives for this one sync and is disposed when the
        // method returns.
        using var scope = _scopeFactory.CreateScope();
        var repo = scope.ServiceProvider.GetRequiredService<ICustomerRepository>();
        // Materialized once so the count used for progress matches the items processed.
        var list = customers.ToList();
        var added = 0; var updated = 0; var failed = 0;
        var errors = new List<string>();

        // 連絡先の一括取得は同期全体で1回だけ実行する。
        var (byEmail, byResourceName) = await FetchAllContactsAsync(cancellationToken);

        // タグ名 → 所属連絡先リソース名（連絡先グループ方式のタグ同期）。
        var tagMembers = new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);

        for (var i = 0; i < list.Count; i++)
        {
            // Reported before the customer is processed, so (1, n) means the first one has
            // started.
            progress?.Report((i + 1, list.Count));
            var c = list[i];
            try
            {
                // Also writes the contact's resource name into c.GoogleResourceName. The photo and
                // tag steps below rely on that value.
                var result = await SyncOneCustomerAsync(c, byEmail, byResourceName, repo, cancellationToken);
                var person = result.Person;
                if (result.IsNew) added++;
                else updated++;

                // 名刺写真があれば、連絡先の写真に同期
                await SyncContactPhotoAsync(c, person, repo, errors, cancellationToken);
                // Runs after SyncOneCustomerAsync, so a contact created in this pass is already
                // linked and can join labels.
                CollectTagMembers(tagMembers, c);

                // レート制限対策
                await Task.Delay(400, cancellationToken);
            }
            catch (Exception ex) when (ex is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
            {
                // The customer is counted as failed and the loop moves on to the next one; the
                // caller's cancellation ends the sync instead.
                failed++;
                errors.Add($"{c.LastName}{c.FirstName} [{ex.GetType().Name}] {ex.Message}");
            }
        }

        // 件ごとの同期の後に、タグを連絡先ラベルとして作成・更新する。
        if (IsTagLabelSyncEnabled() && tagMembers.Count > 0)
        {
            // Pause between the per-customer requests and the label requests, skipped when there
            // were no customers.
            if (list.Count > 0) await Task.Delay(2000, cancellationToken);
            await SyncTagLabelsAsync(tagMembers, errors, cancellationToken);
        }

        return new GoogleSyncResult(added, updated, failed, errors);
    }

    /// <summary>
    /// 顧客1件を同期する。既存の連絡先が見つかれば更新し、更新先が消えていれば索引から外して
    /// 再解決する。見つからなければ新規作成する。
    /// </summary>
    private async Task<(Person Person, bool IsNew)> SyncOneCustomerAsync(
        Customer customer,
        Dictionary<string, List<Person>> googleByEmail,
        Dictionary<string, Person> googleByResourceName,
        ICustomerRepository repo,
        CancellationToken ct)
    {
        // Each pass either returns or purges a dead target and clears the stored link. The same
        // contact cannot be picked twice, so the loop ends in an update or a create.
        while (true)
        {
            var target = await ResolveTargetAsync(customer, googleByEmail, googleByResourceName, repo, ct);
            if (target is null)
            {
                // CreateContact is not retried on 409, so a conflict here propagates and counts
                // the customer as failed.
                var newPerson = await ExecuteWithRetryAsync(
                    c => _service!.People.CreateContact(BuildPerson(customer)).ExecuteAsync(c), ct);
                // The repository is updated before the in-memory customer, so the database and the
                // object hold the same link.
                await repo.UpdateGoogleResourceNameAsync(customer.Id, newPerson.ResourceName);
                customer.GoogleResourceName = newPerson.ResourceName;
                return (newPerson, true);
            }

            if (await TryUpdatePersonAsync(customer, target, ct))
            {
                // True when the match came from e-mail or a direct fetch rather than the stored
                // link; the link is saved so the next sync finds it directly.
                if (customer.GoogleResourceName != target.ResourceName)
                {
                    await repo.UpdateGoogleResourceNameAsync(customer.Id, target.ResourceName);
                    customer.GoogleResourceName = target.ResourceName;
                }
                return (target, false);
            }

            // TryUpdatePersonAsync returned false because the contact is gone or deleted. It is
            // dropped from both indexes so ResolveTargetAsync cannot return it again.
            PurgeFromIndexes(target, googleByEmail, googleByResourceName);
            // Clearing the dead link makes the next pass fall back to e-mail matching or to
            // creation.
            if (!string.IsNullOrEmpty(customer.GoogleResourceName))
            {
                await repo.UpdateGoogleResourceNameAsync(customer.Id, null);
                customer.GoogleResourceName = null;
            }
        }
    }

    /// <summary>
    /// Uploads the newest card image as the contact photo. Only Google API errors are caught and
    /// turned into error lines.
    /// </summary>
    private async Task SyncContactPhotoAsync(Customer customer, Person person,
        ICustomerRepository repo, List<string> errors, CancellationToken ct)
    {
        try
        {
            // Missing builder or resource name silently skips the photo without an error entry.
            if (_photoBuilder is null) return;
            if (string.IsNullOrEmpty(person.ResourceName)) return;

            var mode = _settings.Get(PhotoSyncModeKey);
            if (string.Equals(mode, "none", StringComparison.OrdinalIgnoreCase)) return;

            // Newest scan with an image path wins; a customer with no cards, or with no card
            // images, gets no photo.
            var card = customer.BusinessCards?
                .Where(b => !string.IsNullOrWhiteSpace(b.ImagePath))
                .OrderByDescending(b => b.ScannedAt)
                .FirstOrDefault();
            if (string.IsNullOrWhiteSpace(card?.ImagePath)) return;

            var bytes = _photoBuilder.BuildSquarePhoto(AI_CRM.Core.Services.BusinessCardImagePaths.ResolvePath(card.ImagePath!), 500);   // 500px 四方
            // A null or empty image uploads nothing and leaves the stored hash unchanged.
            if (bytes is null || bytes.Length == 0) return;

            // Uppercase hex of the square image bytes, compared ignoring case. It is stored only
            // after a successful upload, so a failed upload is attempted again on the next sync.
            var hash = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(bytes));
            // 画像が変わっていなければ再送しない
            if (string.Equals(hash, customer.GooglePhotoHash, StringComparison.OrdinalIgnoreCase)) return;

            // always 以外: 既定の写真（自動生成のモノグラム）以外が設定済みなら上書きしない
            if (!string.Equals(mode, "always", StringComparison.OrdinalIgnoreCase)
                && person.Photos?.Any(p => p.Default__ != true) == true)
                return;

            // Reached only in "always" mode or when every listed photo is a default one. For
            // example, with mode unset and Photos holding one photo with Default__ true, Any is
            // false and the upload runs.
            var req = _service!.People.UpdateContactPhoto(
                new UpdateContactPhotoRequest { PhotoBytes = Convert.ToBase64String(bytes) },
                person.ResourceName);
            await ExecuteWithRetryAsync(c => req.ExecuteAsync(c), ct);

            // Updating both the repository and the object keeps a repeated call in the same run
            // from uploading again.
            await repo.UpdateGooglePhotoHashAsync(customer.Id, hash);
            customer.GooglePhotoHash = hash;
        }
        catch (GoogleApiException ex)
        {
            // Recorded against the customer, but the contact itself still counts as added or
            // updated.
            errors.Add($"{customer.LastName}{customer.FirstName} の写真同期に失敗 [{ex.GetType().Name}] {ex.Message}");
        }
    }

    /// <summary>認証ユーザーの連絡先をページングして全件取得し、メール別・リソース名別の索引を作る。</summary>
    private async Task<(Dictionary<string, List<Person>> byEmail, Dictionary<string, Person> byResourceName)>
        FetchAllContactsAsync(CancellationToken ct)
    {
        // E-mail keys are lowercased here and in ResolveTargetAsync, so matching ignores case.
        // Several contacts may share one address.
        var byEmail = new Dictionary<string, List<Person>>();
        var byResourceName = new Dictionary<string, Person>();
        string? nextPageToken = null;
        do
        {
            var req = _service!.People.Connections.List("people/me");
            req.PersonFields = "names,emailAddresses,phoneNumbers,organizations,addresses,metadata,photos";
            // Pages of up to 1000 are requested until the response has no next-page token.
            req.PageSize = 1000;
            if (nextPageToken is not null) req.PageToken = nextPageToken;

            var result = await ExecuteWithRetryAsync(c => req.ExecuteAsync(c), ct);
            foreach (var p in result.Connections ?? [])
            {
                // A resource name seen again on a later page replaces the earlier entry.
                if (!string.IsNullOrEmpty(p.ResourceName)) byResourceName[p.ResourceName!] = p;
                foreach (var e in p.EmailAddresses ?? [])
                {
                    if (string.IsNullOrEmpty(e.Value)) continue;
                    var key = e.Value!.ToLower();
                    if (!byEmail.TryGetValue(key, out var list)) { list = []; byEmail[key] = list; }
                    if (!list.Contains(p)) list.Add(p);
                }
            }
            // A null token ends the loop; every page's contacts are merged into the same two
            // indexes.
            nextPageToken = result.NextPageToken;
        } while (nextPageToken is not null);
        return (byEmail, byResourceName);
    }

    /// <summary>
    /// Copies the customer's values onto the Person and sends it. True means saved. False means the
    /// contact no longer exists and the caller should resolve again. Other errors propagate.
    /// </summary>
    private async Task<bool> TryUpdatePersonAsync(Customer customer, Person person, CancellationToken ct)
    {
        // Mutates the passed Person, so the object held in the indexes now carries the customer's
        // values.
        ApplyCustomerToPerson(customer, person);
        var updateReq = _service!.People.UpdateContact(person, person.ResourceName);
        // The mask limits the update to these five fields, so photos and other contact data are
        // left alone.
        updateReq.UpdatePersonFields = "names,emailAddresses,phoneNumbers,organizations,addresses";

        try
        {
            await ExecuteWithRetryAsync(c => updateReq.ExecuteAsync(c), ct);
            return true;
        }
        catch (GoogleApiException ex) when (ex.HttpStatusCode == HttpStatusCode.NotFound)
        {
            // A 404 means the contact was deleted after the listing or the link is stale.
            return false;
        }
        catch (GoogleApiException ex) when (ex.HttpStatusCode == HttpStatusCode.PreconditionFailed)
        {
            // 競合: 対象連絡先が別途編集された → 最新を取り直して1回だけ再送
            var fresh = await GetPersonByResourceNameAsync(person.ResourceName!, ct);
            // Retried only if the contact still exists and is not marked deleted; otherwise the
            // result is false, as for a 404.
            if (fresh is not null && fresh.Metadata?.Deleted != true)
            {
                ApplyCustomerToPerson(customer, fresh);
                // Sends the freshly read copy rather than the rejected one. A second 412 is not
                // caught and propagates.
                var retryReq = _service.People.UpdateContact(fresh, fresh.ResourceName);
                retryReq.UpdatePersonFields = "names,emailAddresses,phoneNumbers,organizations,addresses";
                try
                {
                    await ExecuteWithRetryAsync(c => retryReq.ExecuteAsync(c), ct);
                    return true;
                }
                catch (GoogleApiException ex2) when (ex2.HttpStatusCode == HttpStatusCode.NotFound)
                {
                    // The contact disappeared between the re-read and the retry.
                    return false;
                }
            }
            return false;
        }
    }

    /// <summary>
    /// A 404 gives null; any other API error propagates to the caller.
    /// </summary>
    private async Task<Person?> GetPersonByResourceNameAsync(string resourceName, CancellationToken ct)
    {
        try
        {
            var req = _service!.People.Get(resourceName);
            // Same fields as the bulk listing, so a fetched Person can stand in for an indexed
            // one, including the photo check.
            req.PersonFields = "names,emailAddresses,phoneNumbers,organizations,addresses,metadata,photos";
            return await ExecuteWithRetryAsync(c => req.ExecuteAsync(c), ct);
        }
        catch (GoogleApiException ex) when (ex.HttpStatusCode == HttpStatusCode.NotFound)
        {
            return null;
        }
    }

    /// <summary>
    /// Lookup order: the stored link in the index, then the stored link fetched directly, then the
    /// customer's first usable e-mail. Null means a new contact is needed.
    /// </summary>
    private async Task<Person?> ResolveTargetAsync(
        Customer customer,
        Dictionary<string, List<Person>> googleByEmail,
        Dictionary<string, Person> googleByResourceName,
        ICustomerRepository repo,
        CancellationToken ct)
    {
        if (!string.IsNullOrEmpty(customer.GoogleResourceName))
        {
            if (googleByResourceName.TryGetValue(customer.GoogleResourceName, out var byRes))
                return byRes;

            // Finds a linked contact that the bulk listing did not include.
            var fetched = await GetPersonByResourceNameAsync(customer.GoogleResourceName, ct);
            if (fetched is not null && fetched.Metadata?.Deleted != true)
                return fetched;

            // The link points at nothing usable, so it is cleared in the database and in memory
            // before the e-mail fallback.
            await repo.UpdateGoogleResourceNameAsync(customer.Id, null);
            customer.GoogleResourceName = null;
        }

        var email = customer.EmailAddresses?
            .Where(e => !string.IsNullOrWhiteSpace(e.Value))
            .FirstOrDefault()?.Value?.ToLower();

        if (email is not null && googleByEmail.TryGetValue(email, out var candidates))
        {
            // Null when every contact with that address is marked deleted, which leads to
            // creation.
            return candidates.FirstOrDefault(p => p.Metadata?.Deleted != true);
        }

        return null;
    }

    /// <summary>
    /// Matching also by resource name matters because a Person from a direct fetch is a different
    /// object from the one in the index.
    /// </summary>
    private static void PurgeFromIndexes(Person person, Dictionary<string, List<Person>> googleByEmail,
        Dictionary<string, Person> googleByResourceName)
    {
        if (!string.IsNullOrEmpty(person.ResourceName))
            googleByResourceName.Remove(person.ResourceName);
        foreach (var list in googleByEmail.Values)
            list.RemoveAll(p => ReferenceEquals(p, person) || (!string.IsNullOrEmpty(person.ResourceName) && p.ResourceName == person.ResourceName));
    }

    /// <summary>
    /// タグのラベル同期が有効か。未設定または "1" のとき ON。
    /// </summary>
    private bool IsTagLabelSyncEnabled()
    {
        // Any other value, such as "0" or "true", turns label sync off.
        var v = _settings.Get(TagLabelSyncKey);
        return string.IsNullOrEmpty(v) || v == "1";
    }

    /// <summary>顧客のタグから、タグ名→所属連絡先リソース名の集合を収集する。</summary>
    private static void CollectTagMembers(Dictionary<string, HashSet<string>> tagMembers, Customer customer)
    {
        // A label member needs a contact resource name, so customers that were never linked are
        // left out.
        if (string.IsNullOrEmpty(customer.GoogleResourceName)) return;
        foreach (var customerTag in customer.CustomerTags ?? [])
        {
            var name = customerTag?.Tag?.Name;
            if (string.IsNullOrWhiteSpace(name)) continue;
            // Tags are grouped by exact name here. "VIP" and "vip" are separate entries, although
            // TryFindGroup may map both to the same group.
            if (!tagMembers.TryGetValue(name, out var members)) { members = new(StringComparer.Ordinal); tagMembers[name] = members; }
            // The set drops repeats, so a customer is added to a group at most once per sync.
            members.Add(customer.GoogleResourceName);
        }
    }

    /// <summary>
    /// タグ名ごとに連絡先グループを解決（無ければ作成）し、所属連絡先を追加する。
    /// 追加のみで、連絡先やラベルの削除はしない。
    /// </summary>
    private async Task SyncTagLabelsAsync(Dictionary<string, HashSet<string>> tagMembers,
        List<string> errors, CancellationToken ct)
    {
        Dictionary<string, string> groups;
        // If the group list cannot be read, the whole label step is skipped with one error line.
        try { groups = await FetchUserContactGroupsAsync(ct); }
        catch (GoogleApiException ex)
        { errors.Add($"Googleラベル一覧の取得に失敗 [{ex.GetType().Name}] {ex.Message}"); return; }

        foreach (var (tagName, members) in tagMembers)
        {
            // Cancellation is checked per tag and propagates out of SyncCustomersAsync.
            ct.ThrowIfCancellationRequested();
            try
            {
                var groupResourceName = await ResolveContactGroupAsync(tagName, groups, ct);
                // A created group that came back without a resource name is skipped with no error
                // line.
                if (groupResourceName is null) continue;

                foreach (var block in members.Chunk(MemberModifyChunkSize))
                    await AddGroupMembersAsync(groupResourceName, block, ct);
            }
            catch (GoogleApiException ex)
            { errors.Add($"タグ『{tagName}』のラベル同期に失敗 [{ex.GetType().Name}] {ex.Message}"); }
        }
    }

    /// <summary>連絡先グループを解決する。存在しなければ作成する。</summary>
    private async Task<string?> ResolveContactGroupAsync(string tagName, Dictionary<string, string> groups, CancellationToken ct)
    {
        // Existing groups are reused, so repeated syncs do not create duplicate labels.
        if (TryFindGroup(groups, tagName, out var existing)) return existing;

        try
        {
            // Creation does not retry on 409, so a name clash reaches the catch below immediately.
            var created = await ExecuteWithRetryAsync(
                c => _service!.ContactGroups.Create(new CreateContactGroupRequest { ContactGroup = new ContactGroup { Name = tagName } }).ExecuteAsync(c), ct);
            if (string.IsNullOrEmpty(created.ResourceName)) return null;
            // Cached under the returned name, or the tag name if none came back, so later tags
            // that match it reuse the group.
            groups[string.IsNullOrEmpty(created.Name) ? tagName : created.Name!] = created.ResourceName!;
            return created.ResourceName;
        }
        catch (GoogleApiException ex) when (ex.HttpStatusCode == HttpStatusCode.Conflict)
        {
            // 同名グループが既にある → 取り直してから引く
            foreach (var (name, res) in await FetchUserContactGroupsAsync(ct)) groups[name] = res;
            // Re-reads the groups because another client may have created the name since the first
            // listing.
            if (TryFindGroup(groups, tagName, out var found)) return found;
            // Still not found: the 409 goes to SyncTagLabelsAsync and is recorded as this tag's
            // error.
            throw;
        }
    }

    /// <summary>
    /// Exact ordinal match first, then a linear scan comparing trimmed names ignoring case. For
    /// example, " vip " finds a group named "VIP".
    /// </summary>
    private static bool TryFindGroup(Dictionary<string, string> groups, string tagName, out string resourceName)
    {
        if (groups.TryGetValue(tagName, out var direct)) { resourceName = direct; return true; }
        var trimmedTagName = tagName.Trim();
        foreach (var (name, res) in groups)
            if (string.Equals(name.Trim(), trimmedTagName, StringComparison.OrdinalIgnoreCase)) { resourceName = res; return true; }
        resourceName = string.Empty; return false;
    }

    /// <summary>
    /// メンバーを連絡先グループへ追加する。競合が続く場合は半分ずつに分けて追加し直す。
    /// </summary>
    private async Task AddGroupMembersAsync(string groupResourceName, IReadOnlyList<string> members, CancellationToken ct)
    {
        // An empty block makes no request.
        if (members.Count == 0) return;
        try
        {
            // With retryOnConflict, a 409 is retried with backoff first. The catch below splits
            // the batch only after those retries run out.
            await ExecuteWithRetryAsync(c => _service!.ContactGroups.Members.Modify(
                new ModifyContactGroupMembersRequest { ResourceNamesToAdd = [.. members] }, groupResourceName).ExecuteAsync(c), ct, retryOnConflict: true);
        }
        catch (GoogleApiException ex) when (ex.HttpStatusCode == HttpStatusCode.Conflict && members.Count > 1)
        {
            // Splits 5 members into 2 and 3, recursing down to single members. A single member's
            // 409 is not caught and propagates.
            var half = members.Count / 2;
            await AddGroupMembersAsync(groupResourceName, members.Take(half).ToList(), ct);
            await AddGroupMembersAsync(groupResourceName, members.Skip(half).ToList(), ct);
        }
    }

    /// <summary>ユーザー作成の連絡先グループを全取得する（名前 → リソース名。システムグループは除く）。</summary>
    private async Task<Dictionary<string, string>> FetchUserContactGroupsAsync(CancellationToken ct)
    {
        // Names are keyed ordinally; if two user groups share a name, the later one listed wins.
        var map = new Dictionary<string, string>(StringComparer.Ordinal);
        string? next = null;
        do
        {
            var req = _service!.ContactGroups.List();
            req.GroupFields = "name,groupType";
            req.PageSize = 200;
            if (next != null) req.PageToken = next;
            var result = await ExecuteWithRetryAsync(c => req.ExecuteAsync(c), ct);
            // System groups are left out, so a tag cannot resolve to one of them.
            foreach (var g in result.ContactGroups ?? [])
                if (g.GroupType == "USER_CONTACT_GROUP" && !string.IsNullOrEmpty(g.Name) && !string.IsNullOrEmpty(g.ResourceName))
                    map[g.Name!] = g.ResourceName!;
            // Unlike the contact listing, an empty token also ends paging here.
            next = result.NextPageToken;
        } while (!string.IsNullOrEmpty(next));
        return map;
    }

    /// <summary>
    /// Allows up to maxRetries retries, so seven attempts in all by default. Any other error, or
    /// one after the last retry, propagates.
    /// </summary>
    private static async Task<T> ExecuteWithRetryAsync<T>(
        Func<CancellationToken, Task<T>> action,
        CancellationToken ct,
        int maxRetries = 6,
        bool retryOnConflict = false)
    {
        var attempt = 0;
        while (true)
        {
            try
            {
                return await action(ct);
            }
            catch (GoogleApiException ex) when (attempt < maxRetries && IsRetryableStatus(ex, retryOnConflict))
            {
                attempt++;
                // On 429 or 503 the wait is 2^attempt seconds, capped at 60 s: attempt 1 waits
                // 2000 ms and attempt 6 would be 64000 but waits 60000. On 409 it is 250·2^attempt
                // ms capped at 8000: attempt 1 waits 500 and attempt 6 waits 8000.
                var delayMs = ex.HttpStatusCode == HttpStatusCode.Conflict
                    ? (int)Math.Min(8000, 250 * Math.Pow(2, attempt))
                    : (int)Math.Min(60000, Math.Pow(2, attempt) * 1000);

                // Adds up to 499 ms of random jitter; cancellation during the wait throws instead
                // of retrying.
                await Task.Delay(delayMs + Random.Shared.Next(500), ct);
            }
        }
    }

    /// <summary>
    /// 409 counts as retryable only when the caller opts in.
    /// </summary>
    private static bool IsRetryableStatus(GoogleApiException ex, bool retryOnConflict) =>
        ex.HttpStatusCode == HttpStatusCode.TooManyRequests
        || ex.HttpStatusCode == HttpStatusCode.ServiceUnavailable
        || (retryOnConflict && ex.HttpStatusCode == HttpStatusCode.Conflict);

    // 新規連絡先の作成用に、顧客情報を反映した Person を組み立てる。
    private static Person BuildPerson(Customer c)
    {
        var person = new Person();
        ApplyCustomerToPerson(c, person);
        return person;
    }

    /// <summary>
    /// Replaces the names list with a single entry built from the customer. Empty e-mail and phone
    /// lists are sent rather than null.
    /// </summary>
    private static void ApplyCustomerToPerson(Customer c, Person person)
    {
        person.Names =
        [
            new Name
            {
                // A blank kana reading becomes null rather than a blank phonetic name.
                FamilyName = c.LastName,
                GivenName = c.FirstName,
                PhoneticFamilyName = string.IsNullOrWhiteSpace(c.LastNameKana) ? null : c.LastNameKana,
                PhoneticGivenName = string.IsNullOrWhiteSpace(c.FirstNameKana) ? null : c.FirstNameKana
            }
        ];
        person.EmailAddresses =
            c.EmailAddresses?.Where(e => !string.IsNullOrWhiteSpace(e.Value))
                .Select(static e => new EmailAddress { Value = e.Value })
                .ToList() ?? new List<EmailAddress>();
        person.PhoneNumbers =
            c.PhoneNumbers?.Where(p => !string.IsNullOrWhiteSpace(p.Value))
                .Select(static p => new PhoneNumber { Value = p.Value })
                .ToList() ?? new List<PhoneNumber>();
        // Title is only sent alongside a company. For example, Company "" with Title "Manager"
        // sends no organization.
        person.Organizations = string.IsNullOrEmpty(c.Company) ? null :
        [
            new Organization { Name = c.Company, Title = c.Title }
        ];
        // The address is sent as one formatted string, not split into parts.
        person.Addresses = string.IsNullOrEmpty(c.Address) ? null :
        [
            new Address { FormattedValue = c.Address }
        ];
    }
}
