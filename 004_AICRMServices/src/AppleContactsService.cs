/*
 * Keeps customers and iCloud contacts in step over CardDAV. AuthorizeAsync or TryRestoreAuthAsync
 * must run first: they set the Basic header and the address-book path that IsAuthenticated checks
 * and every request depends on. SyncCustomersAsync lists the address book once, using a PROPFIND
 * for ETags and then one addressbook-multiget for the card bodies. That gives an e-mail index, a
 * path-to-ETag map and the group vCards. Each customer is then matched by stored href, then by
 * e-mail, and otherwise created, and the chosen path is written back to the repository. Tag groups
 * are merged last, using the same ETag map and the hrefs just stored.
 */
using System.Collections.Generic;
using System.Net;
using System.Net.Http.Headers;
using System.Security;
using System.Text;
using System.Xml.Linq;
using AI_CRM.Core.Domain.Entities;
using AI_CRM.Core.Interfaces;
using AI_CRM.Core.Services;
using Microsoft.Extensions.DependencyInjection;

namespace AI_CRM.Services;

//
// iCloud 連絡先の CardDAV クライアント
// - 認証: Apple ID + App用パスワード (Basic 認証 / HTTPS)。
// - 同期: 全件取得 → 既存 HREF 優先 → メールアドレス一致 → 新規作成 の 3 段階で照合。
// - 書き戻し先は Customer.AppleContactHref 列にキャッシュ保存。
// - タグは連絡先グループとして同期（設定で無効化可能）。
//
public class AppleContactsService : IAppleContactsService
{
    /// <summary>
    /// Keys in the secure settings store. AuthorizeAsync writes all four and Revoke blanks all
    /// four, but TryRestoreAuthAsync reads back only the address-book URL.
    /// </summary>
    private const string AppleIdKey = "apple_id";
    private const string AppPasswordKey = "apple_app_password";
    private const string AddressbookUrlKey = "apple_addressbook_url";
    private const string AuthStatusKey = "apple_auth_status";
    /// <summary>
    /// 連絡先の写真同期モード。"none" の場合は写真なし。
    /// </summary>
    private const string PhotoSyncModeKey = "contact_photo_sync_mode";
    /// <summary>タグ → 連絡先グループ同期の設定。"0" の場合は無効。</summary>
    private const string TagGroupSyncKey = "apple_tag_group_sync";

    /// <summary>CardDAV のルート URL の設定キー（空なら iCloud のホスト）。</summary>
    private const string CardDavRootKey = "apple_carddav_root_url";

    /// <summary>
    /// Every href and stored path is resolved against this host, so paths are kept without scheme
    /// or host.
    /// </summary>
    private Uri BaseUri => Uri.TryCreate(_settings.Get(CardDavRootKey)?.Trim(), UriKind.Absolute, out var root)
        ? root : new Uri("https://contacts.icloud.com");
    /// <summary>
    /// These namespaces are interpolated into the xmlns attributes of request bodies and also used
    /// to find elements in responses, so both sides agree.
    /// </summary>
    private static readonly XNamespace D = "DAV:";
    private static readonly XNamespace C = "urn:ietf:params:xml:ns:carddav";

    /// <summary>
    /// PROPFIND and REPORT are not predefined HttpMethod members, so shared instances are created
    /// once.
    /// </summary>
    private static readonly HttpMethod PropFind = new("PROPFIND");
    private static readonly HttpMethod Report = new("REPORT");

    private readonly ISecureSettingsService _settings;
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly IContactPhotoBuilder? _photoBuilder;
    private readonly HttpClient _http;

    /// <summary>
    /// Together with _addressbookPath this is the whole sign-in state; Reset clears both fields and
    /// AuthenticatedAppleId.
    /// </summary>
    private AuthenticationHeaderValue? _authHeader; // Basic base64(appleid:apppassword)
    private string? _addressbookPath; // 解決済みのアドレス帳コレクション URL（パス）

    public bool IsAuthenticated => _authHeader != null && !string.IsNullOrEmpty(_addressbookPath);

    /// <summary>現在認証中の Apple ID（未認証なら null）。</summary>
    public string? AuthenticatedAppleId { get; private set; }

    public AppleContactsService(ISecureSettingsService settings, IServiceScopeFactory scopeFactory,
        IContactPhotoBuilder? photoBuilder)
        : this(settings, scopeFactory, null, photoBuilder)
    {
    }

    // テスト用: HttpMessageHandler を差し替えて疑似リクエストを検証できるようにする
    internal AppleContactsService(ISecureSettingsService settings, IServiceScopeFactory scopeFactory,
        HttpMessageHandler? handler, IContactPhotoBuilder? photoBuilder = null)
    {
        _settings = settings;
        _scopeFactory = scopeFactory;
        _photoBuilder = photoBuilder; // 連絡先写真生成（任意・未指定時は写真なし）
        // The client lives as long as the instance. The 60-second timeout covers every request,
        // including the single multiget for the whole address book, and it ends with
        // TaskCanceledException.
        _http = handler == null ? new HttpClient() : new HttpClient(handler);
        _http.Timeout = TimeSpan.FromSeconds(60);
    }

    public async Task AuthorizeAsync(string appleId, string appPassword, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(appleId) || string.IsNullOrWhiteSpace(appPassword))
            throw new ArgumentException("Apple ID と App用パスワードを入力してください");

        // The header must be set before discovery, because discovery requests carry it.
        var previousHeader = _authHeader;
        SetCredentials(appleId, appPassword);

        // 認証とアドレス帳検出を同時に行う（検出できない場合は失敗 → 再度入力を促す）
        try
        {
            _addressbookPath = await DiscoverAddressbookAsync(cancellationToken);
        }
        catch
        {
            _authHeader = previousHeader;
            throw;
        }
        AuthenticatedAppleId = appleId;

        // Settings are written only after discovery returns, so a failed sign-in leaves the stored
        // credentials as they were.
        _settings.Set(AppleIdKey, appleId);
        _settings.Set(AppPasswordKey, appPassword);
        _settings.Set(AddressbookUrlKey, _addressbookPath);
        _settings.Set(AuthStatusKey, "authorized");
    }

    public async Task<bool> TryRestoreAuthAsync(string appleId, string appPassword)
    {
        if (string.IsNullOrEmpty(appleId) || string.IsNullOrEmpty(appPassword)) return false;

        try
        {
            SetCredentials(appleId, appPassword);

            // When a URL is stored, no request is made, so true only means the header and path are
            // set; a wrong password shows up later as an auth error during sync.
            var stored = _settings.Get(AddressbookUrlKey);
            if (!string.IsNullOrEmpty(stored))
            {
                _addressbookPath = stored;
            }
            else
            {
                _addressbookPath = await DiscoverAddressbookAsync(CancellationToken.None);
                _settings.Set(AddressbookUrlKey, _addressbookPath);
            }

            AuthenticatedAppleId = appleId;
            return true;
        }
        catch (InvalidOperationException)
        {
            Reset();
            return false;
        }
        catch (HttpRequestException)
        {
            Reset();
            return false;
        }
        catch (TaskCanceledException)
        {
            Reset();
            return false;
        }
    }

    public void Revoke()
    {
        Reset();
        // Blank values make TryRestoreAuthAsync's empty checks return false on the next start.
        _settings.Set(AppleIdKey, string.Empty);
        _settings.Set(AppPasswordKey, string.Empty);
        _settings.Set(AddressbookUrlKey, string.Empty);
        _settings.Set(AuthStatusKey, string.Empty);
    }

    private void Reset()
    {
        _authHeader = null;
        _addressbookPath = null;
        AuthenticatedAppleId = null;
    }

    private void SetCredentials(string appleId, string appPassword)
    {
        var raw = $"{appleId}:{appPassword}";
        var encoded = Convert.ToBase64String(Encoding.UTF8.GetBytes(raw));
        _authHeader = new AuthenticationHeaderValue("Basic", encoded);
    }

    /// <summary>
    /// current-user-principal → addressbook-home-set → コレクション一覧を辿り、
    /// 最初に見つかった CARD:addressbook コレクションのパスを返す。
    /// </summary>
    private async Task<string> DiscoverAddressbookAsync(CancellationToken ct)
    {
        // The first two PROPFINDs use Depth 0 because only the resource's own property is wanted.
        // Each returned href is resolved against BaseUri, so both relative and absolute forms
        // work.
        var principal = await PropFindAsync(new Uri(BaseUri, "/"), depth: "0",
            $"<d:propfind xmlns:d=\"{D}\"><d:prop><d:current-user-principal/></d:prop></d:propfind>", ct);

        var principalHref = principal.Descendants(D + "current-user-principal")
            .Elements(D + "href").FirstOrDefault()?.Value;
        if (string.IsNullOrEmpty(principalHref))
            throw new InvalidOperationException("iCloud のプリンシパルを検出できませんでした。");

        var principalUrl = new Uri(BaseUri, principalHref);
        var home = await PropFindAsync(principalUrl, depth: "0",
            $"<d:propfind xmlns:d=\"{D}\" xmlns:c=\"{C}\"><d:prop><c:addressbook-home-set/></d:prop></d:propfind>", ct);

        var homeHref = home.Descendants(C + "addressbook-home-set")
            .Elements(D + "href").FirstOrDefault()?.Value;
        if (string.IsNullOrEmpty(homeHref))
            throw new InvalidOperationException("iCloud のアドレス帳ホームを検出できませんでした。");

        var homeUrl = new Uri(BaseUri, homeHref);
        // Depth 1 lists the home's children. The home itself also appears in the response, but it
        // has no addressbook resourcetype, so the loop below skips it.
        var collections = await PropFindAsync(homeUrl, depth: "1",
            $"<d:propfind xmlns:d=\"{D}\" xmlns:c=\"{C}\"><d:prop><d:resourcetype/><d:displayname/></d:prop></d:propfind>", ct);

        foreach (var response in collections.Descendants(D + "response"))
        {
            var resourcetype = response.Descendants(D + "resourcetype").FirstOrDefault();
            if (resourcetype?.Element(C + "addressbook") == null) continue;

            var href = response.Element(D + "href")?.Value;
            if (!string.IsNullOrEmpty(href)) return ResolvePath(href);
        }

        throw new InvalidOperationException("iCloud のアドレス帳コレクションが見つかりませんでした。");
    }

    public async Task<AppleSyncResult> SyncCustomersAsync(
        IEnumerable<Customer> customers,
        IProgress<(int current, int total)>? progress = null,
        CancellationToken cancellationToken = default)
    {
        if (!IsAuthenticated) throw new InvalidOperationException("Apple認証が必要です");

        // The scope keeps the repository alive for the whole sync and disposes it on return.
        using var scope = _scopeFactory.CreateScope();
        var repo = scope.ServiceProvider.GetRequiredService<ICustomerRepository>();

        // The list is built once, so the progress total and the later group sync see the same
        // customer objects, including the hrefs set in this loop.
        var list = customers.ToList();
        var added = 0;
        var updated = 0;
        var failed = 0;
        var errors = new List<string>();

        // The address book is listed only once. ETags may go stale before a PUT, and
        // UpdateWithRetryAsync handles that case through 412.
        var (byEmail, pathToEtag, groupVCards) = await FetchAllContactsAsync(cancellationToken);
        // Card paths are compared unescaped, since the book may list "%40" where a stored href
        // has "@".
        var claimedPaths = new HashSet<string>(
            list.Where(c => !string.IsNullOrEmpty(c.AppleContactHref))
                .Select(c => Uri.UnescapeDataString(ResolvePath(c.AppleContactHref!))),
            StringComparer.Ordinal);

        for (var i = 0; i < list.Count; i++)
        {
            // Progress is reported before the work, so the first report is (1, n) and the last is
            // (n, n), even if that customer fails.
            progress?.Report((i + 1, list.Count));
            var customer = list[i];
            try
            {
                string? targetPath = null;
                string? targetEtag = null;

                // 1) 既存 HREF を最優先（重複作成を避ける）
                if (!string.IsNullOrEmpty(customer.AppleContactHref))
                {
                    // The stored href is turned into a path so it matches the keys of pathToEtag.
                    var linkedPath = ResolvePath(customer.AppleContactHref);
                    if (pathToEtag.TryGetValue(linkedPath, out var linkedEtag))
                    {
                        targetPath = linkedPath;
                        targetEtag = linkedEtag;
                    }
                    else
                    {
                        // Links missing from the listing are checked with a GET. Both 404 and
                        // other failures return null, which clears the link, while 401 and 403
                        // throw.
                        var foundEtag = await GetEtagAsync(new Uri(BaseUri, linkedPath), cancellationToken);
                        if (foundEtag != null)
                        {
                            targetPath = linkedPath;
                            targetEtag = foundEtag;
                        }
                        else
                        {
                            // キャッシュ陳腐化 → HREF をクリアして 2/3 段階へ
                            await repo.UpdateAppleContactHrefAsync(customer.Id, null);
                            customer.AppleContactHref = null;
                        }
                    }
                }

                // 2) メールアドレス一致
                if (targetPath == null && string.IsNullOrEmpty(customer.AppleContactHref))
                {
                    // Addresses are lowercased because byEmail uses the default, case-sensitive
                    // comparer and ParseEmails lowercases its keys. The customer's first address
                    // found in the book on a card not linked to another customer wins.
                    var emails = customer.EmailAddresses?
                        .Where(e => !string.IsNullOrWhiteSpace(e.Value))
                        .Select(e => e.Value.ToLower())
                        .ToList() ?? [];

                    var matchedEmail = emails.FirstOrDefault(e =>
                        byEmail.TryGetValue(e, out var p) && !claimedPaths.Contains(Uri.UnescapeDataString(p)));
                    if (matchedEmail != null)
                    {
                        targetPath = byEmail[matchedEmail];
                        claimedPaths.Add(Uri.UnescapeDataString(targetPath));
                        // If the path has no ETag, targetEtag stays null and the PUT is sent
                        // without If-Match, so it overwrites unconditionally.
                        pathToEtag.TryGetValue(targetPath, out targetEtag);
                    }
                }

                // 連絡先写真を先に用意しておく
                var photo = BuildContactPhoto(customer);

                if (targetPath != null)
                {
                    // UID は既存リソースのファイル名（パスの末尾）から復元する。
                    var uid = VCardBuilder.ExtractUidFromHref(targetPath);
                    if (string.IsNullOrEmpty(uid)) uid = $"aicrm-{customer.Id}@ai-crm.local";

                    var vcard = VCardBuilder.Build(customer, uid, photo);
                    await UpdateWithRetryAsync(new Uri(BaseUri, targetPath), vcard, targetEtag, cancellationToken);

                    // The link is written only when the target differs from the normalized stored
                    // href, as after an e-mail match. A stored absolute URL whose path equals the
                    // target is left as it is.
                    if (!string.Equals(ResolvePath(customer.AppleContactHref ?? ""), targetPath, StringComparison.Ordinal))
                    {
                        await repo.UpdateAppleContactHrefAsync(customer.Id, targetPath);
                        customer.AppleContactHref = targetPath;
                    }
                    updated++;
                }
                else
                {
                    // The UID and the file name both come from the customer Id: Id 42 gives
                    // "<book>/aicrm-42@ai-crm.local.vcf". With If-None-Match "*", an existing
                    // resource at that path returns 412, which counts as a failure instead of an
                    // overwrite.
                    var uid = $"aicrm-{customer.Id}@ai-crm.local";
                    var href = CombinePath(_addressbookPath!, $"{uid}.vcf");
                    var vcard = VCardBuilder.Build(customer, uid, photo);
                    await CreateAsync(new Uri(BaseUri, href), vcard, cancellationToken);

                    // The href is saved at once, so the next run matches it in step 1 and group
                    // sync can derive a member UID from it.
                    await repo.UpdateAppleContactHrefAsync(customer.Id, href);
                    customer.AppleContactHref = href;
                    added++;
                }

                // サーバー負荷軽減のための待機
                await Task.Delay(400, cancellationToken);
            }
            catch (HttpRequestException ex)
            {
                failed++;
                errors.Add($"{customer.LastName}{customer.FirstName} [{ex.GetType().Name}] {ex.Message}");
            }
            catch (InvalidOperationException ex)
            {
                failed++;
                errors.Add($"{customer.LastName}{customer.FirstName} [{ex.GetType().Name}] {ex.Message}");
            }
        }

        // Groups run after every contact so that the newly created hrefs supply member UIDs.
        if (IsTagGroupSyncEnabled())
            await SyncTagGroupsAsync(list, groupVCards, pathToEtag, errors, cancellationToken);

        return new AppleSyncResult(added, updated, failed, errors);
    }

    private bool IsTagGroupSyncEnabled()
    {
        // Group sync is on unless the setting is exactly "0", so a missing value also enables it.
        return !string.Equals(_settings.Get(TagGroupSyncKey), "0", StringComparison.Ordinal);
    }

    /// <summary>
    /// 顧客のタグを連絡先グループとして同期する。
    /// 既存グループにはメンバーを追加のみ行い（変化がなければ更新しない）、無いグループは新規作成する。
    /// </summary>
    private async Task SyncTagGroupsAsync(
        List<Customer> customers,
        List<(string path, string vcard)> groupVCards,
        Dictionary<string, string> pathToEtag,
        List<string> errors,
        CancellationToken ct)
    {
        // タグ名 → (タグ ID, メンバー UID 集合)
        var tagMembers = new Dictionary<string, (int tagId, HashSet<string> memberUids)>(StringComparer.Ordinal);
        // Only linked customers count as members. Tag names are compared ordinally, so names that
        // differ only in case become separate groups, and the first tag Id seen for a name is
        // kept.
        foreach (var customer in customers)
        {
            if (string.IsNullOrEmpty(customer.AppleContactHref)) continue;

            var uid = VCardBuilder.ExtractUidFromHref(customer.AppleContactHref);
            if (string.IsNullOrEmpty(uid)) continue;

            foreach (var customerTag in customer.CustomerTags ?? new List<CustomerTag>())
            {
                var tagName = customerTag.Tag?.Name;
                if (customerTag.Tag == null || string.IsNullOrWhiteSpace(tagName)) continue;

                if (!tagMembers.TryGetValue(tagName, out var entry))
                {
                    entry = (customerTag.Tag.Id, new HashSet<string>(StringComparer.Ordinal));
                    tagMembers[tagName] = entry;
                }
                entry.memberUids.Add(uid);
            }
        }

        // With no tagged members, existing groups are left untouched.
        if (tagMembers.Count == 0) return;

        // グループ名 → (パス, UID, メンバー UID 集合)
        var existingGroups = new Dictionary<string, (string path, string uid, HashSet<string> members)>(StringComparer.Ordinal);
        // Groups are keyed by the name ParseGroup returns; if two groups share a name, the later
        // one in the list wins.
        foreach (var (path, vcard) in groupVCards)
        {
            var (groupName, memberUids) = VCardBuilder.ParseGroup(vcard);
            if (string.IsNullOrEmpty(groupName)) continue;

            existingGroups[groupName] = (path, ExtractGroupUid(vcard, path),
                new HashSet<string>(memberUids, StringComparer.Ordinal));
        }

        // The merge only ever adds members. For example, existing {a,b} plus tag {b} keeps a count
        // of 2 and skips the PUT and the delay, while tag {c} gives 3 and rewrites the group.
        foreach (var (tagName, (tagId, memberUids)) in tagMembers)
        {
            try
            {
                if (existingGroups.TryGetValue(tagName, out var group))
                {
                    var merged = new HashSet<string>(group.members, StringComparer.Ordinal);
                    merged.UnionWith(memberUids);
                    if (merged.Count == group.members.Count) continue;

                    var groupVCard = VCardBuilder.BuildGroup(tagName, group.uid, merged);
                    // A group with no known ETag is written without If-Match.
                    pathToEtag.TryGetValue(group.path, out var etag);
                    await UpdateWithRetryAsync(new Uri(BaseUri, group.path), groupVCard, etag, ct);
                }
                else
                {
                    // A new group's UID comes from the tag Id: tag 7 gives
                    // "aicrm-group-7@ai-crm.local.vcf".
                    var uid = $"aicrm-group-{tagId}@ai-crm.local";
                    var href = CombinePath(_addressbookPath!, $"{uid}.vcf");
                    var groupVCard = VCardBuilder.BuildGroup(tagName, uid, memberUids);
                    await CreateAsync(new Uri(BaseUri, href), groupVCard, ct);
                }

                // サーバー負荷軽減のための待機
                await Task.Delay(400, ct);
            }
            catch (HttpRequestException ex)
            {
                // Group errors are added to the error list but do not raise the failed count.
                errors.Add($"グループ同期: {tagName} [{ex.GetType().Name}] {ex.Message}");
            }
            catch (InvalidOperationException ex)
            {
                errors.Add($"グループ同期: {tagName} [{ex.GetType().Name}] {ex.Message}");
            }
        }
    }

    /// <summary>グループ vCard の UID 行を返す。無ければパスの末尾から復元する。</summary>
    private static string ExtractGroupUid(string vcard, string path)
    {
        // Each line is split at its first colon, and parameters after ';' are dropped from the
        // name, so "UID;VALUE=text:abc" yields "abc". Lines are read one at a time and are not
        // unfolded.
        foreach (var raw in vcard.Split('\n'))
        {
            var line = raw.TrimEnd('\r');
            var colonIndex = line.IndexOf(':');
            if (colonIndex < 0) continue;

            var name = line[..colonIndex];
            var paramIndex = name.IndexOf(';');
            if (paramIndex >= 0) name = name[..paramIndex];

            if (!name.Trim().Equals("UID", StringComparison.OrdinalIgnoreCase)) continue;

            var value = line[(colonIndex + 1)..].Trim();
            if (value.Length > 0) return value;
        }

        // The fallback reuses the file name of the path, the same rule used for contact UIDs.
        return VCardBuilder.ExtractUidFromHref(path);
    }

    /// <summary>
    /// 同期対象顧客の写真を構築する。
    /// 最新の名刺画像を正方形 500px の写真にする。
    /// 写真同期モードが "none"、写真生成が未指定、または名刺画像が無い場合は写真なし（null）。
    /// </summary>
    private byte[]? BuildContactPhoto(Customer customer)
    {
        if (_photoBuilder == null) return null;
        // The mode is compared case-insensitively, so "None" also turns photos off.
        if (string.Equals(_settings.Get(PhotoSyncModeKey), "none", StringComparison.OrdinalIgnoreCase)) return null;

        // Among the cards that have an image path, the one with the latest ScannedAt wins; a
        // customer without cards yields null.
        var cardImagePath = customer.BusinessCards?
            .Where(b => !string.IsNullOrWhiteSpace(b.ImagePath))
            .OrderByDescending(b => b.ScannedAt)
            .FirstOrDefault()?.ImagePath;

        if (string.IsNullOrWhiteSpace(cardImagePath)) return null;

        return _photoBuilder.BuildSquarePhoto(BusinessCardImagePaths.ResolvePath(cardImagePath), 500);
    }

    private async Task<(Dictionary<string, string> byEmail, Dictionary<string, string> pathToEtag, List<(string path, string vcard)> groupVCards)> FetchAllContactsAsync(CancellationToken ct)
    {
        // The two maps are keyed by normalized path and by lowercase e-mail; groupVCards holds
        // group cards kept apart from the e-mail index.
        var byEmail = new Dictionary<string, string>();
        var pathToEtag = new Dictionary<string, string>();
        var groupVCards = new List<(string path, string vcard)>();

        var listing = await PropFindAsync(new Uri(BaseUri, _addressbookPath!), depth: "1",
            $"<d:propfind xmlns:d=\"{D}\"><d:prop><d:getetag/><d:resourcetype/></d:prop></d:propfind>", ct);

        var cardHrefs = new List<string>();
        foreach (var response in listing.Descendants(D + "response"))
        {
            var href = response.Element(D + "href")?.Value;
            if (string.IsNullOrEmpty(href)) continue;

            var resourcetype = response.Descendants(D + "resourcetype").FirstOrDefault();
            // A Depth-1 listing includes the address book itself, so collection entries are
            // skipped and only cards remain.
            var isCollection = resourcetype?.Element(D + "collection") != null ||
                               resourcetype?.Element(C + "addressbook") != null;
            if (isCollection) continue;

            var etag = response.Descendants(D + "getetag").FirstOrDefault()?.Value;
            // Entries without an ETag are left out of both the map and the multiget, so their
            // bodies are never read.
            if (string.IsNullOrEmpty(etag)) continue;

            var path = ResolvePath(href);
            pathToEtag[path] = etag;
            cardHrefs.Add(path);
        }

        // An empty address book skips the REPORT, so every customer without a link falls through
        // to creation.
        if (cardHrefs.Count == 0) return (byEmail, pathToEtag, groupVCards);

        // vCard 本体（メール照合・グループ検出用）を addressbook-multiget で取得
        var multigetBody = new StringBuilder();
        multigetBody.Append($"<c:addressbook-multiget xmlns:d=\"{D}\" xmlns:c=\"{C}\">");
        multigetBody.Append("<d:prop><d:getetag/><c:address-data/></d:prop>");
        foreach (var href in cardHrefs)
            multigetBody.Append($"<d:href>{SecurityElement.Escape(href)}</d:href>");
        multigetBody.Append("</c:addressbook-multiget>");

        var multiget = await ReportAsync(new Uri(BaseUri, _addressbookPath!), "1", multigetBody.ToString(), ct);

        foreach (var response in multiget.Descendants(D + "response"))
        {
            var href = response.Element(D + "href")?.Value;
            if (string.IsNullOrEmpty(href)) continue;

            var path = ResolvePath(href);
            var etag = response.Descendants(D + "getetag").FirstOrDefault()?.Value;
            // The multiget ETag replaces the one from the listing, because it was read more
            // recently.
            if (!string.IsNullOrEmpty(etag)) pathToEtag[path] = etag;

            var addressData = response.Descendants(C + "address-data").FirstOrDefault()?.Value;
            if (string.IsNullOrEmpty(addressData)) continue;

            // Group cards are kept out of the e-mail index, so only person cards can match a
            // customer.
            if (VCardBuilder.IsGroupVCard(addressData))
            {
                groupVCards.Add((path, addressData));
                continue;
            }

            foreach (var email in ParseEmails(addressData))
                byEmail[email] = path; // 後勝ち（重複メール対策）
        }

        return (byEmail, pathToEtag, groupVCards);
    }

    /// <summary>1回目のPUTは If-Match、412時のリトライは新ETAGで上書き。最大2回。</summary>
    private async Task UpdateWithRetryAsync(Uri url, string vcard, string? etag, CancellationToken ct)
    {
        // With a null ETag the first PUT is unconditional. On 412 the ETag is read again and the
        // PUT is sent once more; a second 412 reaches EnsurePutSucceeded and throws.
        using var resp = await PutVCardAsync(url, vcard, etag, null, ct);
        if (resp.StatusCode == HttpStatusCode.PreconditionFailed)
        {
            var newEtag = await GetEtagAsync(url, ct);
            if (newEtag == null)
                throw new InvalidOperationException("更新対象が見つかりませんでした (412後の再取得で404)。");

            using var retry = await PutVCardAsync(url, vcard, newEtag, null, ct);
            EnsurePutSucceeded(retry);
            return;
        }
        EnsurePutSucceeded(resp);
    }

    private async Task CreateAsync(Uri url, string vcard, CancellationToken ct)
    {
        // If-None-Match "*" asks the server to create only, never replace.
        using var resp = await PutVCardAsync(url, vcard, null, "*", ct);
        EnsurePutSucceeded(resp);
    }

    private async Task<XDocument> PropFindAsync(Uri url, string? depth, string body, CancellationToken ct)
    {
        // request・response とも using で確実に解放する
        using var req = NewRequest(PropFind, url, depth);
        SetXmlBody(req, body);

        using var resp = await _http.SendAsync(req, ct);
        await EnsureDiscoverySucceededAsync(resp);
        // Both PROPFIND and REPORT return 207 Multi-Status, which EnsureDiscoverySucceededAsync
        // accepts, so its body is parsed here.
        return XDocument.Parse(await resp.Content.ReadAsStringAsync(ct));
    }

    private async Task<XDocument> ReportAsync(Uri url, string depth, string body, CancellationToken ct)
    {
        // request・response とも using で確実に解放する
        using var req = NewRequest(Report, url, depth);
        SetXmlBody(req, body);

        using var resp = await _http.SendAsync(req, ct);
        await EnsureDiscoverySucceededAsync(resp);
        return XDocument.Parse(await resp.Content.ReadAsStringAsync(ct));
    }

    private async Task<HttpResponseMessage> PutVCardAsync(Uri url, string vcard, string? ifMatch, string? ifNoneMatch, CancellationToken ct)
    {
        // The response is returned to the caller, and the callers dispose it with using.
        var req = NewRequest(HttpMethod.Put, url, null);

        // The body is UTF-8 without a BOM, and the header declares text/vcard with charset utf-8.
        req.Content = new StringContent(vcard, new UTF8Encoding(false));
        req.Content.Headers.ContentType = new MediaTypeHeaderValue("text/vcard") { CharSet = "utf-8" };

        // The ETag is added without validation, so the header value from the server, quotes
        // included, is sent as it is.
        if (!string.IsNullOrEmpty(ifMatch)) req.Headers.TryAddWithoutValidation("If-Match", ifMatch);
        if (!string.IsNullOrEmpty(ifNoneMatch)) req.Headers.TryAddWithoutValidation("If-None-Match", ifNoneMatch);

        return await _http.SendAsync(req, ct);
    }

    /// <summary>
    /// A full GET is made only to read the ETag header. It returns null on 404 and on any other
    /// failure, and throws only on 401 and 403.
    /// </summary>
    private async Task<string?> GetEtagAsync(Uri url, CancellationToken ct)
    {
        using var req = NewRequest(HttpMethod.Get, url, null);
        using var resp = await _http.SendAsync(req, ct);

        if (resp.StatusCode == HttpStatusCode.NotFound) return null;
        if (resp.StatusCode == HttpStatusCode.Unauthorized || resp.StatusCode == HttpStatusCode.Forbidden)
            throw AuthException(resp.StatusCode);
        if (!resp.IsSuccessStatusCode) return null;

        // ToString keeps the quotes and any W/ prefix, which is the form If-Match expects.
        return resp.Headers.ETag?.ToString();
    }

    private HttpRequestMessage NewRequest(HttpMethod method, Uri url, string? depth)
    {
        // The current header is copied into each request, so requests made after Reset carry no
        // Authorization.
        var req = new HttpRequestMessage(method, url) { Headers = { Authorization = _authHeader } };
        // Only PROPFIND and REPORT pass a depth; GET and PUT send no Depth header.
        if (depth != null) req.Headers.TryAddWithoutValidation("Depth", depth);
        return req;
    }

    private static void SetXmlBody(HttpRequestMessage req, string body)
    {
        req.Content = new StringContent(body, new UTF8Encoding(false));
        req.Content.Headers.ContentType = new MediaTypeHeaderValue("application/xml") { CharSet = "utf-8" };
    }

    private static async Task EnsureDiscoverySucceededAsync(HttpResponseMessage resp)
    {
        // Auth failures become InvalidOperationException; any other failure becomes
        // HttpRequestException with the status and at most 300 characters of the body.
        if (resp.StatusCode == HttpStatusCode.Unauthorized || resp.StatusCode == HttpStatusCode.Forbidden)
            throw AuthException(resp.StatusCode);
        if (resp.StatusCode != HttpStatusCode.MultiStatus && !resp.IsSuccessStatusCode)
        {
            var body = await resp.Content.ReadAsStringAsync();
            throw new HttpRequestException($"CardDAV リクエストが失敗しました ({(int)resp.StatusCode} {resp.StatusCode})。{Truncate(body)}");
        }
    }

    private static void EnsurePutSucceeded(HttpResponseMessage resp)
    {
        if (resp.StatusCode == HttpStatusCode.Unauthorized || resp.StatusCode == HttpStatusCode.Forbidden)
            throw AuthException(resp.StatusCode);
        // Only 200, 201 and 204 count as saved. 412 and 404 raise InvalidOperationException and
        // everything else raises HttpRequestException, so the per-item catches in the sync loops
        // handle both.
        if (resp.StatusCode == HttpStatusCode.Created ||
            resp.StatusCode == HttpStatusCode.OK ||
            resp.StatusCode == HttpStatusCode.NoContent)
            return;

        if (resp.StatusCode == HttpStatusCode.PreconditionFailed)
            throw new InvalidOperationException("連絡先の更新競合（412 Precondition Failed）が解消できませんでした。");
        if (resp.StatusCode == HttpStatusCode.NotFound)
            throw new InvalidOperationException("更新対象の連絡先が見つかりませんでした (404)。");

        throw new HttpRequestException($"連絡先の保存に失敗しました ({(int)resp.StatusCode} {resp.StatusCode})。");
    }

    private static InvalidOperationException AuthException(HttpStatusCode status)
    {
        // 401 gets the credentials message; any other status passed in, meaning 403, gets the
        // access-denied message.
        return new InvalidOperationException(
            status == HttpStatusCode.Unauthorized
                ? "Apple ID か App用パスワードが正しくありません。App用パスワードは appleid.apple.com で発行してください"
                : "iCloud へのアクセスが拒否されました (403)。アカウント設定をご確認ください。");
    }

    /// <summary>vCard 本文から EMAIL:値 行を抽出し、必ず小文字に正規化する。</summary>
    private static IEnumerable<string> ParseEmails(string vcard)
    {
        foreach (var raw in vcard.Split('\n'))
        {
            var line = raw.TrimEnd('\r');
            if (!line.StartsWith("EMAIL", StringComparison.OrdinalIgnoreCase)) continue;

            var colonIndex = line.IndexOf(':');
            if (colonIndex < 0) continue;

            var value = line[(colonIndex + 1)..].Trim();
            if (value.Length == 0) continue;

            yield return value.ToLower();
        }
    }

    private string ResolvePath(string href)
    {
        // An empty href gives an empty path, which never matches a card path.
        if (string.IsNullOrEmpty(href)) return string.Empty;

        // An absolute URL keeps only its path; a relative href is first combined with BaseUri, so
        // "/a/b.vcf" stays "/a/b.vcf".
        if (Uri.TryCreate(href, UriKind.Absolute, out var absolute) && !absolute.IsFile)
            return absolute.AbsolutePath;

        return new Uri(BaseUri, href).AbsolutePath;
    }

    private static string CombinePath(string collection, string file)
    {
        // Exactly one slash joins the parts: "/book" and "x.vcf" give "/book/x.vcf", and "/book/"
        // gives the same result.
        return collection.EndsWith('/') ? collection + file : collection + "/" + file;
    }

    private static string Truncate(string s)
    {
        // This caps the server text included in error messages at 300 characters.
        const int max = 300;
        return string.IsNullOrEmpty(s) ? string.Empty : (s.Length <= max ? s : s[..max]);
    }
}
