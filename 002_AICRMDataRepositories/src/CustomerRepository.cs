/*
 * Reads and writes customer rows through one EF Core context. Most reads skip customers whose
 * IsActive flag is false, and deletion and merging only clear that flag. Searching is done in
 * layers: BuildFilterQuery stacks Where clauses for each filled-in criterion, ApplySort adds a
 * fixed order on top, and SearchAsync pages the result, while CountAsync reuses the same filter so
 * totals line up with pages. MergeAsync moves or copies a source customer's related rows and empty
 * fields onto a target inside one transaction. ApplySnsOtherCleanupAsync applies a precomputed
 * plan to SNS rows of the Other kind, also inside one transaction.
 */
using AI_CRM.Core.Domain;
using AI_CRM.Core.Domain.Entities;
using AI_CRM.Core.Domain.Enums;
using AI_CRM.Core.Domain.Queries;
using AI_CRM.Core.Domain.Results;
using AI_CRM.Core.Interfaces;
using AI_CRM.Core.Services;
using Microsoft.EntityFrameworkCore;

namespace AI_CRM.Data.Repositories;

/// <summary>
/// Every method works on the single context passed in, so changes tracked by one call are saved by
/// any later SaveChangesAsync on the same instance.
/// </summary>
public class CustomerRepository : ICustomerRepository
{
    private AppDbContext _context;
    public CustomerRepository(AppDbContext context) { _context = context; }

    /// <summary>
    /// Returns only active customers, with email and phone collections loaded, ordered by last
    /// name.
    /// </summary>
    public async Task<IEnumerable<Customer>> GetAllAsync() =>
        await _context.Customers
            .Where(c => c.IsActive)
            .Include(c => c.EmailAddresses)
            .Include(c => c.PhoneNumbers)
            .OrderBy(c => c.LastName)
            .ToListAsync();

    /// <summary>
    /// Loads the full detail graph; unlike the list queries it does not filter on IsActive, so a
    /// soft-deleted customer is still returned by id.
    /// </summary>
    public async Task<Customer?> GetByIdAsync(int id) =>
        await _context.Customers
            .Include(c => c.CompanyMaster)
            .Include(c => c.EmailAddresses)
            .Include(c => c.PhoneNumbers)
            .Include(c => c.SnsAccounts)
            .Include(c => c.BusinessCards)
            .Include(c => c.MeetingRecords)
            .Include(c => c.CustomerTags).ThenInclude(ct => ct.Tag)
            .Include(c => c.CustomerEvents).ThenInclude(ce => ce.Event)
            .Include(c => c.SesProfile)
            .Include(c => c.CustomerSesSkills).ThenInclude(cs => cs.SesSkill)
            .FirstOrDefaultAsync(c => c.Id == id);

    public async Task<Customer> AddAsync(Customer customer)
    {
        // Add tracks the customer and its attached child entities as new, and SaveChangesAsync
        // inserts them together.
        _context.Customers.Add(customer);
        await _context.SaveChangesAsync();
        // The same instance is returned, so key values EF writes back after saving are visible to
        // the caller.
        return customer;
    }

    public async Task<Customer> UpdateAsync(Customer customer)
    {
        // The timestamp is set before Update so it is saved in the same round trip.
        customer.UpdatedAt = DateTime.UtcNow;
        // Update attaches the whole reachable graph, marking entities with a key as modified and
        // those without as added.
        _context.Customers.Update(customer);
        await _context.SaveChangesAsync();
        return customer;
    }

    /// <summary>
    /// Soft delete: the row stays and only IsActive is cleared, so the active-only queries hide it
    /// from then on.
    /// </summary>
    public async Task DeleteAsync(int id)
    {
        var customer = await _context.Customers.FindAsync(id);
        // An unknown id is ignored without error.
        if (customer != null)
        {
            customer.IsActive = false;
            customer.UpdatedAt = DateTime.UtcNow;
            await _context.SaveChangesAsync();
        }
    }

    public async Task<IEnumerable<Customer>> SearchAsync(CustomerSearchQuery query)
    {
        // Filtering runs first and ordering is layered on top, so CountAsync can reuse the same
        // filter without the sort.
        var q = ApplySort(BuildFilterQuery(query), query);
        // Page is one-based: Page 3 with PageSize 20 skips 40 rows and takes the next 20.
        return await q
            .Skip((query.Page - 1) * query.PageSize)
            .Take(query.PageSize)
            .ToListAsync();
    }

    /// <summary>条件に一致する総件数(ページング前)。</summary>
    public async Task<int> CountAsync(CustomerSearchQuery query) =>
        await BuildFilterQuery(query).CountAsync();

    /// <summary>
    /// Maps the requested column to an ordering; unknown or default values fall back to last name
    /// then first name.
    /// </summary>
    private static IOrderedQueryable<Customer> ApplySort(IQueryable<Customer> q, CustomerSearchQuery query)
    {
        var desc = query.SortDescending;
        // In the Company case only the company key follows the direction; the last and first name
        // tiebreakers stay ascending either way.
        var ordered = query.SortColumn switch
        {
            CustomerSortColumn.Company => (desc
                ? q.OrderByDescending(c => c.Company)
                : q.OrderBy(c => c.Company)).ThenBy(c => c.LastName).ThenBy(c => c.FirstName),
            CustomerSortColumn.Title => desc
                ? q.OrderByDescending(c => c.Title)
                : q.OrderBy(c => c.Title),
            CustomerSortColumn.Segment => desc
                ? q.OrderByDescending(c => c.Segment)
                : q.OrderBy(c => c.Segment),
            CustomerSortColumn.Region => desc
                ? q.OrderByDescending(c => c.Region)
                : q.OrderBy(c => c.Region),
            CustomerSortColumn.Rank => desc
                ? q.OrderByDescending(c => c.Rank)
                : q.OrderBy(c => c.Rank),
            CustomerSortColumn.LastContactedAt => desc
                ? q.OrderByDescending(c => c.LastContactedAt)
                : q.OrderBy(c => c.LastContactedAt),
            CustomerSortColumn.CreatedAt => desc
                ? q.OrderByDescending(c => c.CreatedAt)
                : q.OrderBy(c => c.CreatedAt),
            CustomerSortColumn.UpdatedAt => desc
                ? q.OrderByDescending(c => c.UpdatedAt ?? c.CreatedAt)
                : q.OrderBy(c => c.UpdatedAt ?? c.CreatedAt),
            _ => desc
                ? q.OrderByDescending(c => c.LastName).ThenByDescending(c => c.FirstName)
                : q.OrderBy(c => c.LastName).ThenBy(c => c.FirstName),
        };
        // Id is appended as a final tiebreaker so rows with equal keys keep a fixed order and
        // paging with Skip and Take neither repeats nor drops rows.
        return ordered.ThenBy(c => c.Id);
    }

    /// <summary>
    /// Builds the shared filtered query; each criterion that is set adds another Where, so all
    /// criteria combine with AND.
    /// </summary>
    private IQueryable<Customer> BuildFilterQuery(CustomerSearchQuery query)
    {
        // The includes make the returned customers carry their emails, phones, SNS accounts, tags
        // and event links.
        var q = _context.Customers
            .Include(c => c.EmailAddresses)
            .Include(c => c.PhoneNumbers)
            .Include(c => c.SnsAccounts)
            .Include(c => c.CustomerTags).ThenInclude(ct => ct.Tag)
            .Include(c => c.CustomerEvents)
            .Where(c => c.IsActive);

        if (!string.IsNullOrWhiteSpace(query.Keyword))
        {
            var kw = query.Keyword;
            // One keyword is matched as a substring against names, company, title, memo, any email
            // and any SNS handle; a match in any of them is enough.
            q = q.Where(c =>
                c.LastName.Contains(kw) ||
                c.FirstName.Contains(kw) ||
                c.Company.Contains(kw) ||
                c.Title.Contains(kw) ||
                c.Memo.Contains(kw) ||
                c.EmailAddresses.Any(e => e.Value.Contains(kw)) ||
                c.SnsAccounts.Any(s => s.HandleOrUrl.Contains(kw)));
        }

        if (!string.IsNullOrWhiteSpace(query.Segment))
            q = q.Where(c => c.Segment == query.Segment);

        // Industry is a substring match, unlike Segment above, which must be equal.
        if (!string.IsNullOrWhiteSpace(query.Industry))
            q = q.Where(c => c.Industry.Contains(query.Industry));

        // 地域絞り込み。Region が CSV で複数指定された場合は OR で絞り込む。
        if (!string.IsNullOrWhiteSpace(query.Region))
        {
            // The region CSV filter is independent of the City / Prefecture / RegionArea chain
            // below, so both can apply together.
            q = ApplyRegionFilter(q, query.Region);
        }

        // City, Prefecture and RegionArea are exclusive: only the first one that is filled in is
        // applied, and the others are ignored.
        if (!string.IsNullOrWhiteSpace(query.City))
        {
            // 市区町村での絞り込み。
            // 旧データで City が空のレコードは Region を含むものも拾う。
            q = q.Where(c => c.City == query.City || c.Region.Contains(query.City));
        }
        else if (!string.IsNullOrWhiteSpace(query.Prefecture))
        {
            // 都道府県のみの絞り込み。
            q = ApplyPrefectureFilter(q, query.Prefecture);
        }
        else if (!string.IsNullOrWhiteSpace(query.RegionArea))
        {
            // 北海道 / 東北 / 関東 / 中部 / 近畿 / 中国 / 四国 / 九州 / 沖縄 の 9 大分類
            q = ApplyRegionAreaFilter(q, query.RegionArea);
        }

        // Rank is matched as a substring, not by equality.
        if (!string.IsNullOrWhiteSpace(query.Rank))
            q = q.Where(c => c.Rank.Contains(query.Rank));

        // TagIds is an any-of match: a customer with at least one of the listed tags passes.
        if (query.TagIds.Count > 0)
            q = q.Where(c => c.CustomerTags.Any(ct => query.TagIds.Contains(ct.TagId)));

        // AND: 指定タグを全て持つ顧客
        foreach (var tagId in query.RequiredTagIds)
        {
            // Each required tag adds its own Any condition, so a customer must have every listed
            // tag; an empty list adds nothing.
            q = q.Where(c => c.CustomerTags.Any(ct => ct.TagId == tagId));
        }

        // 業種＝カテゴリ 3 のタグが持つ IndustryCategory で絞る。
        // Unknown 指定時は IndustryCategory 未設定のタグも対象にする。
        if (query.IndustryCategory == IndustryCategory.Unknown)
        {
            // Only industry tags are considered, and a customer passes if at least one of them
            // matches the industry condition.
            q = q.Where(c =>
                c.CustomerTags.Any(ct =>
                    ct.Tag.Category == TagCategory.Industry &&
                    (ct.Tag.IndustryCategory == null || ct.Tag.IndustryCategory == IndustryCategory.Unknown)));
        }
        else if (query.IndustryCategory != null)
        {
            // The nullable value is read into a local so the lambda compares against a plain enum
            // constant.
            var ic = query.IndustryCategory.Value;
            q = q.Where(c =>
                c.CustomerTags.Any(ct =>
                    ct.Tag.Category == TagCategory.Industry && ct.Tag.IndustryCategory == ic));
        }

        // 業種＝従来のタグID指定
        if (query.IndustryTagId.HasValue)
        {
            var itid = query.IndustryTagId.Value;
            // This legacy industry filter is AND-combined with the category filter above when both
            // are set.
            q = q.Where(c => c.CustomerTags.Any(ct => ct.TagId == itid));
        }

        // Keeps customers with at least one SNS account of the given kind.
        if (query.HasSnsKind.HasValue)
            q = q.Where(c => c.SnsAccounts.Any(s => s.Kind == query.HasSnsKind.Value));

        // Keeps customers linked to the given event through CustomerEvents.
        if (query.EventId.HasValue)
            q = q.Where(c => c.CustomerEvents.Any(ce => ce.EventId == query.EventId.Value));

        // 担当別絞込
        if (query.AssignedUserId.HasValue)
            q = q.Where(c => c.AssignedUserId == query.AssignedUserId.Value);

        // 配信停止フラグ別絞込
        if (query.IsOptedOut.HasValue)
            q = q.Where(c => c.IsOptedOut == query.IsOptedOut.Value);

        // メール保有の有無
        if (query.HasEmail)
            q = q.Where(c => c.EmailAddresses.Any(e => e.Value != null && e.Value.Trim() != ""));

        // 最終接触日範囲
        if (query.LastContactedFrom.HasValue)
            q = q.Where(c => c.LastContactedAt >= query.LastContactedFrom.Value);
        // Both bounds are inclusive; either can be set without the other for an open-ended range.
        if (query.LastContactedTo.HasValue)
            q = q.Where(c => c.LastContactedAt <= query.LastContactedTo.Value);

        // The query is returned unsorted and unpaged so SearchAsync and CountAsync can build on it
        // differently.
        return q;
    }

    /// <summary>
    /// Region を ",(半角カンマ)" 区切りの CSV で受け取り、
    /// 各語の Contains で OR 検索する。
    /// </summary>
    private static IQueryable<Customer> ApplyRegionFilter(IQueryable<Customer> q, string regionCsv)
    {
        // Example: "a, b,,a" splits to "a", "b", "a" after trimming and dropping empties, then
        // Distinct leaves "a" and "b".
        var parts = regionCsv.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
                             .Distinct()
                             .ToArray();
        // Input made only of commas or spaces yields no parts, and the query is returned
        // unfiltered.
        if (parts.Length == 0) return q;

        // Region.Contains(part1) || Region.Contains(part2) || ... を Expression で構築する。
        var param = System.Linq.Expressions.Expression.Parameter(typeof(Customer), "c");
        // The expression tree is built by hand because the number of OR terms is only known at run
        // time, and a tree made of member access, string.Contains and OrElse can still be
        // translated to SQL.
        var regionProp = System.Linq.Expressions.Expression.Property(param, nameof(Customer.Region));
        // The one-argument string overload is picked explicitly so the call node matches Region's
        // type.
        var containsMethod = typeof(string).GetMethod(nameof(string.Contains), new[] { typeof(string) })!;

        System.Linq.Expressions.Expression? body = null;
        foreach (var part in parts)
        {
            var call = System.Linq.Expressions.Expression.Call(regionProp, containsMethod,
                System.Linq.Expressions.Expression.Constant(part));
            // The first term starts the chain and each later one is joined with OrElse, giving
            // Region.Contains("a") || Region.Contains("b") for the example above.
            body = body is null ? call : System.Linq.Expressions.Expression.OrElse(body, call);
        }
        // body is never null here, because parts has at least one entry.
        var lambda = System.Linq.Expressions.Expression.Lambda<Func<Customer, bool>>(body!, param);
        return q.Where(lambda);
    }

    /// <summary>
    /// Prefecture(都道府県カラム) が一致するか、Region に都道府県名を含む顧客を OR 検索する。
    /// Region 側は末尾の「都」「府」「県」を外した語 (例: "東京都" → "東京") でも照合する。
    /// 北海道は末尾を外さない。
    /// </summary>
    private static IQueryable<Customer> ApplyPrefectureFilter(IQueryable<Customer> q, string pref)
    {
        // Only the last character is removed, and only if it is one of the three suffixes: "大阪府"
        // becomes "大阪", while a name without one of those endings is used as given.
        var withoutSuffix = pref != "北海道" && pref.Length > 0 &&
                            (pref[^1] == '都' || pref[^1] == '府' || pref[^1] == '県')
            ? pref[..^1]
            : pref;
        // When no suffix was removed, the last two conditions are the same test.
        return q.Where(c =>
            c.Prefecture == pref ||
            c.Region.Contains(pref) ||
            c.Region.Contains(withoutSuffix));
    }

    /// <summary>
    /// 9 大分類(北海道/東北/関東/中部/近畿/中国/四国/九州/沖縄)の CSV で
    /// 顧客を絞る。Prefecture が該当都道府県のいずれかに一致するか、
    /// Prefecture 未登録の旧データ向けに Region が該当語を含む顧客を OR で拾う。
    /// </summary>
    private static IQueryable<Customer> ApplyRegionAreaFilter(IQueryable<Customer> q, string areaCsv)
    {
        // Areas are split, trimmed and deduplicated the same way as in ApplyRegionFilter.
        var areas = areaCsv.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
                           .Distinct().ToArray();
        if (areas.Length == 0) return q;

        // Each area is mapped through JapanGeography, and results shared by several areas are
        // deduplicated.
        var prefs = areas.SelectMany(JapanGeography.PrefecturesOf).Distinct().ToArray();
        var legacy = areas.SelectMany(JapanGeography.LegacyTokensOf).Distinct().ToArray();
        // If the areas map to neither prefectures nor legacy tokens, the filter is skipped, so the
        // query is not narrowed to nothing.
        if (prefs.Length == 0 && legacy.Length == 0) return q;

        var param = System.Linq.Expressions.Expression.Parameter(typeof(Customer), "c");
        var prefProp = System.Linq.Expressions.Expression.Property(param, nameof(Customer.Prefecture));
        var regProp  = System.Linq.Expressions.Expression.Property(param, nameof(Customer.Region));
        var containsMethod = typeof(string).GetMethod(nameof(string.Contains), new[] { typeof(string) })!;

        System.Linq.Expressions.Expression? body = null;

        // Prefecture 値が canonical 名と一致
        if (prefs.Length > 0)
        {
            // Picks the two-parameter static Enumerable.Contains and closes it over string, so
            // that Contains(prefs, c.Prefecture) can be translated to an IN test on the Prefecture
            // column.
            var prefContains = typeof(System.Linq.Enumerable).GetMethods()
                .First(m => m.Name == nameof(System.Linq.Enumerable.Contains) && m.GetParameters().Length == 2)
                .MakeGenericMethod(typeof(string));
            // The prefecture array is embedded as a constant, so its values are fixed into the
            // query when it is built.
            body = System.Linq.Expressions.Expression.Call(prefContains,
                System.Linq.Expressions.Expression.Constant(prefs), prefProp);
        }

        // Prefecture 未登録の旧データ用に Region をテキスト照合
        foreach (var t in legacy)
        {
            var call = System.Linq.Expressions.Expression.Call(regProp, containsMethod,
                System.Linq.Expressions.Expression.Constant(t));
            // Legacy token tests are OR-chained after the prefecture test, so a customer matches
            // through either column.
            body = body is null ? call : System.Linq.Expressions.Expression.OrElse(body, call);
        }

        // body is set here, because at least one of prefs or legacy is non-empty after the check
        // above.
        var lambda = System.Linq.Expressions.Expression.Lambda<Func<Customer, bool>>(body!, param);
        return q.Where(lambda);
    }

    /// <summary>市区町村が登録された有効顧客の (都道府県, 市区町村) の組を
    /// 重複なく、都道府県・市区町村順で返す (プルダウン候補用)。</summary>
    public async Task<IReadOnlyList<CustomerLocation>> GetDistinctLocationsAsync()
    {
        // Distinct runs in the database over the anonymous pair, so each prefecture and city
        // combination is fetched once.
        var pairs = await _context.Customers
            .Where(c => c.IsActive && c.City != "")
            .Select(c => new { c.Prefecture, c.City })
            .Distinct()
            .ToListAsync();
        // Sorting happens in memory after mapping to CustomerLocation.
        return pairs
            .Select(p => new CustomerLocation(p.Prefecture, p.City))
            .OrderBy(l => l.Prefecture)
            .ThenBy(l => l.City)
            .ToList();
    }

    /// <summary>
    /// Loads the same detail graph as GetByIdAsync, and likewise returns inactive customers too.
    /// </summary>
    public async Task<Customer?> GetWithDetailsAsync(int id) =>
        await _context.Customers
            .Include(c => c.CompanyMaster)
            .Include(c => c.EmailAddresses)
            .Include(c => c.PhoneNumbers)
            .Include(c => c.SnsAccounts)
            .Include(c => c.BusinessCards)
            .Include(c => c.MeetingRecords)
            .Include(c => c.CustomerTags).ThenInclude(ct => ct.Tag)
            .Include(c => c.CustomerEvents).ThenInclude(ce => ce.Event)
            .Include(c => c.SesProfile)
            .Include(c => c.CustomerSesSkills).ThenInclude(cs => cs.SesSkill)
            .FirstOrDefaultAsync(c => c.Id == id);

    /// <summary>
    /// The name is matched against last name and first name joined with nothing between them, and a
    /// company substring match alone is also enough, so the two arguments are alternatives, not
    /// joint conditions.
    /// </summary>
    public async Task<IEnumerable<Customer>> GetByNameAndCompanyAsync(string name, string company) =>
        await _context.Customers
            .Where(c => c.IsActive &&
                        ((!string.IsNullOrEmpty(name) && (c.LastName + c.FirstName).Contains(name)) ||
                         (!string.IsNullOrEmpty(company) && c.Company.Contains(company))))
            .ToListAsync();

    /// <summary>
    /// 重複判定の候補取得。氏名完全一致 / 会社完全一致+姓一致 / 入力メール一致 のいずれか。
    /// 入力側の正規化(空白除去・メールの小文字化)はアプリ側で行い、
    /// DB 側は Replace / ToLower で比較する。
    /// 入力が空なら何も返さないよう早期 return。
    /// </summary>
    public async Task<IEnumerable<Customer>> GetDuplicateCandidatesAsync(
        string lastName,
        string firstName,
        string company,
        IReadOnlyCollection<string> emails)
    {
        // Example: lastName " Yamada " and firstName "Taro" give normLast "Yamada" and normFull
        // "YamadaTaro".
        var normLast = Norm(lastName);
        var normFull = normLast + Norm(firstName);
        var normCompany = Norm(company);
        var emailList = emails
                        .Select(e => e.Trim().ToLowerInvariant())
                        .Where(e => e.Length > 0)
                        .Distinct()
                        .ToList();

        // Company matching needs both company and last name, so a bare company name never produces
        // candidates.
        var hasName = normFull.Length > 0;
        var hasCompanyAndLast = normCompany.Length > 0 && normLast.Length > 0;
        var hasEmails = emailList.Count > 0;

        // With no usable input, the query is skipped so an all-false filter never runs.
        if (!hasName && !hasCompanyAndLast && !hasEmails)
            return [];

        // The has-flags are captured as constants, so a disabled branch drops out of the OR and
        // only the supplied criteria can match.
        return await _context.Customers
            .Where(c => c.IsActive &&
                        ((hasName &&
                          (c.LastName + c.FirstName).Replace(" ", "").Replace("　", "") == normFull) ||
                         (hasCompanyAndLast &&
                          c.Company.Replace(" ", "").Replace("　", "") == normCompany &&
                          c.LastName.Replace(" ", "").Replace("　", "") == normLast) ||
                         (hasEmails &&
                          c.EmailAddresses.Any(e => emailList.Contains(e.Value.ToLower())))))
            .ToListAsync();
    }

    /// <summary>
    /// Null becomes an empty string, then outer whitespace and every half-width and full-width
    /// space inside are removed, mirroring the Replace calls in the database comparison.
    /// </summary>
    private static string Norm(string? s) =>
        (s ?? "").Trim().Replace(" ", "").Replace("　", "");

    /// <summary>
    /// Returns active customers of one company with their emails, ordered by last name.
    /// </summary>
    public async Task<IEnumerable<Customer>> GetByCompanyIdAsync(int companyId) =>
        await _context.Customers
            .Include(c => c.EmailAddresses)
            .Where(c => c.CompanyId == companyId && c.IsActive)
            .OrderBy(c => c.LastName)
            .ToListAsync();

    /// <summary>
    /// ExecuteUpdateAsync writes straight to the database without loading entities and with no
    /// filter, so every customer row, active or not, gets the segment; the affected row count is
    /// returned.
    /// </summary>
    public async Task<int> BulkUpdateSegmentAsync(string segment) =>
        await _context.Customers
            .ExecuteUpdateAsync(s => s.SetProperty(c => c.Segment, segment));

    public async Task BulkAddTagAsync(IEnumerable<int> customerIds, int tagId)
    {
        // The ids are copied to a list because they are enumerated twice: once in the query and
        // once when building new rows.
        var ids = customerIds.ToList();
        // Fetches which of the given customers already carry the tag, so only missing links are
        // inserted.
        var existing = await _context.Set<CustomerTag>()
            .Where(ct => ct.TagId == tagId && ids.Contains(ct.CustomerId))
            .Select(ct => ct.CustomerId)
            .ToListAsync();

        var existingSet = existing.ToHashSet();
        // This projection is lazy and is enumerated by AddRange below.
        var newTags = ids
            .Where(id => !existingSet.Contains(id))
            .Select(id => new CustomerTag { CustomerId = id, TagId = tagId });

        _context.Set<CustomerTag>().AddRange(newTags);
        // All new links are inserted in one SaveChangesAsync call.
        await _context.SaveChangesAsync();
    }

    /// <summary>Google People API の連絡先 resourceName を保存。</summary>
    public async Task UpdateGoogleResourceNameAsync(int customerId, string googleResourceName)
    {
        // Each of these setters loads by key, does nothing if the customer is missing, and saves
        // just the one changed field.
        var customer = await _context.Customers.FindAsync(customerId);
        if (customer is null) return;
        customer.GoogleResourceName = googleResourceName;
        await _context.SaveChangesAsync();
    }

    /// <summary>iCloud CardDAV の vCard href を保存。</summary>
    public async Task UpdateAppleContactHrefAsync(int customerId, string appleContactHref)
    {
        var customer = await _context.Customers.FindAsync(customerId);
        if (customer is null) return;
        customer.AppleContactHref = appleContactHref;
        await _context.SaveChangesAsync();
    }

    /// <summary>連絡先同期で使うアクティブ顧客全件取得。</summary>
    public Task<List<Customer>> GetAllForContactSyncAsync() =>
        _context.Customers
            .Include(c => c.EmailAddresses)
            .Include(c => c.PhoneNumbers)
            .Include(c => c.BusinessCards)
            .Include(c => c.CustomerTags).ThenInclude(ct => ct.Tag)
            .Where(c => c.IsActive)
            .OrderBy(c => c.LastName)
            .ToListAsync();

    /// <summary>名刺画像のハッシュを保存。</summary>
    public async Task UpdateGooglePhotoHashAsync(int customerId, string? hash)
    {
        // A null hash is stored as given, clearing the field.
        var c = await _context.Customers.FindAsync(customerId);
        if (c is null) return;
        c.GooglePhotoHash = hash;
        await _context.SaveChangesAsync();
    }

    // =========================================================
    // Merge (重複統合)
    // =========================================================

    /// <summary>
    /// 顧客 <paramref name="sourceId"/> を <paramref name="targetId"/> 側へ統合する。
    /// メール・電話は Target と重複するものを削除し、残りを Target に付け替える。
    /// SNS・名刺・面談記録はそのまま Target に付け替える。
    /// タグ・イベント参加・SES スキルは Target に無いものだけ新規行として追加し、
    /// source 側の行は削除する。SES プロフィールは Target に無ければ移し、あれば source 側を削除する。
    /// Target の空欄フィールドは source の値で埋める(値あり同士はそのまま)。
    /// 統合後 source は IsActive=false にして論理削除扱いにする。
    /// </summary>
    public async Task MergeAsync(int sourceId, int targetId)
    {
        // The source is loaded with every collection the merge moves or deletes; a missing id
        // throws before any change is made.
        var src = await _context.Customers
            .Include(c => c.EmailAddresses)
            .Include(c => c.PhoneNumbers)
            .Include(c => c.SnsAccounts)
            .Include(c => c.BusinessCards)
            .Include(c => c.MeetingRecords)
            .Include(c => c.CustomerTags)
            .Include(c => c.CustomerEvents)
            .Include(c => c.SesProfile)
            .Include(c => c.CustomerSesSkills)
            .FirstOrDefaultAsync(c => c.Id == sourceId)
            ?? throw new KeyNotFoundException($"統合元の顧客 (ID={sourceId}) が見つかりません。");

        // The target needs only the collections used for duplicate checks, plus SesProfile; SNS
        // accounts, cards and meeting records are moved by foreign key alone.
        var dst = await _context.Customers
            .Include(c => c.EmailAddresses)
            .Include(c => c.PhoneNumbers)
            .Include(c => c.CustomerTags)
            .Include(c => c.CustomerEvents)
            .Include(c => c.SesProfile)
            .Include(c => c.CustomerSesSkills)
            .FirstOrDefaultAsync(c => c.Id == targetId)
            ?? throw new KeyNotFoundException($"統合先の顧客 (ID={targetId}) が見つかりません。");

        // Every change below is saved once and committed together, so a failure leaves both
        // customers as they were in the database.
        using var tx = await _context.Database.BeginTransactionAsync();
        try
        {
            // ---- メール: Target と重複するものは削除、残りは付け替え ----
            var targetEmailValues = dst.EmailAddresses
                .Select(e => e.Value.Trim().ToLowerInvariant()).ToHashSet();
            var emailConflictsToDelete = src.EmailAddresses
                .Where(e => targetEmailValues.Contains(e.Value.Trim().ToLowerInvariant()))
                .ToList();
            _context.Set<EmailAddress>().RemoveRange(emailConflictsToDelete);
            // Remaining source emails are re-pointed by changing their foreign key, which EF saves
            // as an update.
            foreach (var x in src.EmailAddresses.Except(emailConflictsToDelete))
            {
                x.CustomerId = targetId;
            }

            // ---- 電話 ----
            var targetPhoneValues = dst.PhoneNumbers.Select(p => p.Value.Trim()).ToHashSet();
            // Phone values are compared after trimming only, with no other normalisation, so
            // differently formatted numbers both survive.
            var phoneConflictsToDelete = src.PhoneNumbers
                .Where(p => targetPhoneValues.Contains(p.Value.Trim()))
                .ToList();
            _context.Set<PhoneNumber>().RemoveRange(phoneConflictsToDelete);
            foreach (var x in src.PhoneNumbers.Except(phoneConflictsToDelete))
            {
                x.CustomerId = targetId;
            }

            // ---- SNS (source の全行を移す) ----
            foreach (var sa in src.SnsAccounts)
            {
                // SNS accounts, business cards and meeting records are moved as they are, with no
                // duplicate check.
                sa.CustomerId = targetId;
            }

            // ---- 名刺 ----
            foreach (var bc in src.BusinessCards)
            {
                bc.CustomerId = targetId;
            }

            // ---- 面談記録 ----
            foreach (var mr in src.MeetingRecords)
            {
                mr.CustomerId = targetId;
            }

            // ---- タグ: Target に無いものだけ追加し、source 側は削除 ----
            var existingTagIds = dst.CustomerTags.Select(t => t.TagId).ToHashSet();
            // A tag the target lacks gets a new link row, and a tag it already has is only dropped
            // from the source.
            foreach (var t in src.CustomerTags.Where(t => !existingTagIds.Contains(t.TagId)))
            {
                _context.Set<CustomerTag>().Add(new CustomerTag { CustomerId = targetId, TagId = t.TagId });
            }
            // All source tag links are removed, including those just recreated for the target.
            _context.Set<CustomerTag>().RemoveRange(src.CustomerTags);

            // ---- イベント参加: Target に無いイベントだけ追加し、source 側は削除 ----
            var existingEventIds = dst.CustomerEvents.Select(e => e.EventId).ToHashSet();
            // When both customers attended an event, the target's MetAt and Notes are kept and the
            // source's are discarded.
            foreach (var ev in src.CustomerEvents.Where(e => !existingEventIds.Contains(e.EventId)))
            {
                _context.Set<CustomerEvent>().Add(new CustomerEvent
                {
                    CustomerId = targetId,
                    EventId = ev.EventId,
                    MetAt = ev.MetAt,
                    Notes = ev.Notes,
                });
            }
            _context.Set<CustomerEvent>().RemoveRange(src.CustomerEvents);

            // ---- SES スキル: Target に無いスキルだけ追加し、source 側は削除 ----
            var existingSkillIds = dst.CustomerSesSkills.Select(s => s.SesSkillId).ToHashSet();
            // Skills follow the same pattern as tags: new link rows for skills the target lacks,
            // then all source rows are removed.
            foreach (var sk in src.CustomerSesSkills.Where(s => !existingSkillIds.Contains(s.SesSkillId)))
            {
                _context.Set<CustomerSesSkill>().Add(new CustomerSesSkill
                {
                    CustomerId = targetId,
                    SesSkillId = sk.SesSkillId,
                });
            }
            _context.Set<CustomerSesSkill>().RemoveRange(src.CustomerSesSkills);

            // ---- SES プロフィール(1対1): Target に無ければ source を移し、あれば source 側を削除 ----
            if (src.SesProfile is not null)
            {
                // SesProfile is one per customer, so it is moved only when the target has none;
                // otherwise the source's profile is deleted.
                if (dst.SesProfile is null)
                {
                    src.SesProfile.CustomerId = targetId;
                }
                else
                {
                    _context.Set<SesProfile>().Remove(src.SesProfile);
                }
            }

            // ---- 単体で追える主要カラム(会社・役職・住所・Web・地域・業界・担当者・メモ・フリガナ・最終接触日)
            // Target 側が空なら source の値で埋める。値あり同士はそのまま(意図的)。
            if (string.IsNullOrWhiteSpace(dst.Company) && !string.IsNullOrWhiteSpace(src.Company))
            {
                // CompanyId comes along with Company only when the target has none, so an existing
                // company link is never replaced.
                dst.Company = src.Company;
                if (dst.CompanyId is null) dst.CompanyId = src.CompanyId;
            }
            if (string.IsNullOrWhiteSpace(dst.Title) && !string.IsNullOrWhiteSpace(src.Title))
                dst.Title = src.Title;
            if (string.IsNullOrWhiteSpace(dst.Address) && !string.IsNullOrWhiteSpace(src.Address))
                dst.Address = src.Address;
            if (string.IsNullOrWhiteSpace(dst.WebUrl) && !string.IsNullOrWhiteSpace(src.WebUrl))
                dst.WebUrl = src.WebUrl;
            if (string.IsNullOrWhiteSpace(dst.Region) && !string.IsNullOrWhiteSpace(src.Region))
                dst.Region = src.Region;
            if (string.IsNullOrWhiteSpace(dst.Industry) && !string.IsNullOrWhiteSpace(src.Industry))
                dst.Industry = src.Industry;
            if (string.IsNullOrWhiteSpace(dst.AssignedTo) && !string.IsNullOrWhiteSpace(src.AssignedTo))
                dst.AssignedTo = src.AssignedTo;
            if (string.IsNullOrWhiteSpace(dst.Memo) && !string.IsNullOrWhiteSpace(src.Memo))
                dst.Memo = src.Memo;
            if (string.IsNullOrWhiteSpace(dst.LastNameKana) && !string.IsNullOrWhiteSpace(src.LastNameKana))
                dst.LastNameKana = src.LastNameKana;
            if (string.IsNullOrWhiteSpace(dst.FirstNameKana) && !string.IsNullOrWhiteSpace(src.FirstNameKana))
                dst.FirstNameKana = src.FirstNameKana;
            // LastContactedAt is filled only when the target has none; the later of two dates is
            // not chosen.
            if (dst.LastContactedAt == null && src.LastContactedAt != null)
                dst.LastContactedAt = src.LastContactedAt;

            // ---- source は論理削除 ----
            src.IsActive = false;
            // Marking the source inactive hides it from every active-only query, while its row and
            // id remain.
            src.UpdatedAt = DateTime.UtcNow;
            dst.UpdatedAt = DateTime.UtcNow;

            // One save writes the deletes, re-pointed foreign keys, new links and field changes
            // before the commit.
            await _context.SaveChangesAsync();
            await tx.CommitAsync();
        }
        catch
        {
            // Any failure rolls back and rethrows, so callers still see the original exception.
            await tx.RollbackAsync();
            throw;
        }
    }

    // =========================================================
    // SNS整理 (不整合データ掃除)
    // =========================================================

    /// <summary>
    /// 指定 SNS 種別を登録している有効な顧客を列挙する(SNS 整理の対象洗い出し用)。
    /// </summary>
    public async Task<IReadOnlyList<Customer>> GetActiveWithSnsKindAsync(SnsKind kind) =>
        await _context.Customers
            .AsNoTracking()
            .Include(c => c.SnsAccounts)
            .Where(c => c.IsActive && c.SnsAccounts.Any(s => s.Kind == kind))
            .OrderBy(c => c.Id)
            .ToListAsync();

    /// <summary>
    /// SNS 整理の確定処理本体。計画に従い、顧客ごとの「その他」種別の SNS 行のうち
    /// Memo へ移すものを Memo に追記したのち、移す行・破棄する行を削除する。
    /// 全件を 1 トランザクションで実行し、計画と食い違う行(編集・削除済み)は
    /// 無視する(= 二重実行しても加算しない)。
    /// </summary>
    public async Task<SnsOtherCleanupResult> ApplySnsOtherCleanupAsync(
        IReadOnlyList<SnsOtherCleanupCustomerPlan> plans)
    {
        // An empty plan returns all-zero counts without opening a transaction.
        if (plans.Count == 0)
            return new SnsOtherCleanupResult(0, 0, 0, 0);

        var customerCount = 0;
        var moved = 0;
        var discarded = 0;
        var memoUpdated = 0;

        // All customers share one transaction; if any step throws, it is disposed without commit
        // and no customer's changes remain.
        await using var transaction = await _context.Database.BeginTransactionAsync();
        foreach (var plan in plans)
        {
            // Customers that have gone missing or inactive since the plan was made are skipped.
            var customer = await _context.Customers
                .Include(c => c.SnsAccounts)
                .FirstOrDefaultAsync(c => c.Id == plan.CustomerId && c.IsActive);
            if (customer is null)
                continue;

            // Only rows of kind Other are eligible, so a plan entry pointing at a row whose kind
            // has changed is ignored.
            var otherById = customer.SnsAccounts
                .Where(s => s.Kind == SnsKind.Other)
                .ToDictionary(s => s.Id);

            // An entry counts only if its row still exists and its HandleOrUrl equals the planned
            // value exactly; edited or already deleted rows drop out, so a second run adds
            // nothing.
            var moveRows = plan.MoveToMemo
                .Where(e => otherById.TryGetValue(e.SnsAccountId, out var row) && row.HandleOrUrl == e.Value)
                .Select(e => otherById[e.SnsAccountId])
                .ToList();
            var discardRows = plan.Discard
                .Where(e => otherById.TryGetValue(e.SnsAccountId, out var row) && row.HandleOrUrl == e.Value)
                .Select(e => otherById[e.SnsAccountId])
                .ToList();

            // Customers with no matching rows are not counted and get no save.
            if (moveRows.Count == 0 && discardRows.Count == 0)
                continue;

            // Only moved rows feed the memo; discarded rows are deleted without a trace.
            var newMemo = SnsOtherMemoAppender.Append(customer.Memo, moveRows.Select(s => s.HandleOrUrl));
            // The memo and UpdatedAt are changed only when the appended text actually differs,
            // compared ordinally.
            if (!string.Equals(newMemo, customer.Memo, StringComparison.Ordinal))
            {
                customer.Memo = newMemo;
                customer.UpdatedAt = DateTime.UtcNow;
                memoUpdated++;
            }

            // Both sets of rows are deleted after their values have been read into the memo.
            _context.SnsAccounts.RemoveRange(moveRows);
            _context.SnsAccounts.RemoveRange(discardRows);
            // Saving per customer writes changes inside the open transaction, which still commits
            // only after the loop.
            await _context.SaveChangesAsync();

            // Counts are added only after the save succeeds; customerCount covers only customers
            // with at least one matched row.
            customerCount++;
            moved += moveRows.Count;
            discarded += discardRows.Count;
        }

        // Commit makes every customer's changes permanent at once.
        await transaction.CommitAsync();
        return new SnsOtherCleanupResult(customerCount, moved, discarded, memoUpdated);
    }
}
