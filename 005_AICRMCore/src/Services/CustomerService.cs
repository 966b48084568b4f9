/*
 * Wraps a customer repository and several optional repositories to handle customers, search,
 * business cards, meeting records, tags, phone numbers, email addresses and duplicates. Most
 * methods pass straight through to a repository. The rest load a customer, change it in memory and
 * save it back, or combine lookups before a merge. When an optional repository is left null, the
 * methods that need it throw InvalidOperationException. The exception is the duplicate-exclusion
 * repository: without it no pairs count as excluded and the exclude and undo calls do nothing.
 * Duplicate detection and automatic merging both read every customer and the excluded-pair set,
 * then pair customers by trimmed name and, for merging, also by company.
 */
using AI_CRM.Core.Domain.Entities;
using AI_CRM.Core.Domain.Enums;
using AI_CRM.Core.Domain.Queries;
using AI_CRM.Core.Interfaces;
using AI_CRM.Core.Services;

namespace AI_CRM.Core.Services;

/// <summary>
/// 顧客情報に関するサービスを提供します。
/// </summary>
public class CustomerService
{
    /// <summary>
    /// The main customer repository is the only required dependency, and every customer read,
    /// update and merge goes through it.
    /// </summary>
    private readonly ICustomerRepository _repository;
    /// <summary>
    /// Each optional repository stays null unless it is passed to the constructor, and every method
    /// that uses one checks it for null first.
    /// </summary>
    private readonly IBusinessCardRepository? _businessCardRepository;
    private readonly IMeetingRecordRepository? _meetingRecordRepository;
    private readonly ITagRepository? _tagRepository;
    private readonly IPhoneNumberRepository? _phoneNumberRepository;
    private readonly IEmailAddressRepository? _emailAddressRepository;
    /// <summary>
    /// Source of excluded duplicate pairs. When it is null, detection and auto-merge exclude
    /// nothing and the exclude and undo methods return a completed task.
    /// </summary>
    private readonly IDuplicateExclusionRepository? _duplicateExclusionRepository;

    /// <summary>
    /// 指定したリポジトリを使用して CustomerService の新しいインスタンスを初期化します。
    /// </summary>
    /// <param name="repository">顧客情報の永続化に使用する ICustomerRepository の実装。</param>
    public CustomerService(
        ICustomerRepository repository,
        IBusinessCardRepository? businessCardRepository = null,
        IMeetingRecordRepository? meetingRecordRepository = null,
        ITagRepository? tagRepository = null,
        IPhoneNumberRepository? phoneNumberRepository = null,
        IEmailAddressRepository? emailAddressRepository = null,
        IDuplicateExclusionRepository? duplicateExclusionRepository = null)
    {
        // References are stored as given with no validation, so a missing optional repository only
        // shows up when a method that needs it runs.
        _repository = repository;
        _businessCardRepository = businessCardRepository;
        _meetingRecordRepository = meetingRecordRepository;
        _tagRepository = tagRepository;
        _phoneNumberRepository = phoneNumberRepository;
        _emailAddressRepository = emailAddressRepository;
        _duplicateExclusionRepository = duplicateExclusionRepository;
    }

    /// <summary>
    /// リポジトリに保存されているすべての顧客情報を非同期で取得します。
    /// </summary>
    /// <returns>顧客のコレクションを返す Task。</returns>
    public Task<IEnumerable<Customer>> GetAllCustomersAsync() => _repository.GetAllAsync();

    /// <summary>
    /// 指定された識別子に対応する顧客情報を非同期で取得します。
    /// </summary>
    /// <param name="id">検索する顧客の識別子（ID）。</param>
    /// <returns>顧客が存在する場合はその Customer を含む Task、存在しない場合は null を返します。</returns>
    public Task<Customer?> GetCustomerByIdAsync(int id) => _repository.GetByIdAsync(id);

    /// <summary>
    /// 新しい顧客を作成します。
    /// </summary>
    /// <param name="customer">作成する顧客の情報。</param>
    /// <returns>リポジトリ上で識別子（ID）が割り当てられた、保存済みの Customer を含むタスク。</returns>
    public Task<Customer> CreateCustomerAsync(Customer customer) => _repository.AddAsync(customer);

    /// <summary>
    /// 指定した顧客のレコードを非同期で更新します。
    /// </summary>
    /// <param name="customer">更新する顧客の情報。<see cref="AI_CRM.Core.Domain.Entities.Customer"/> のインスタンスを指定します。</param>
    /// <returns>更新後の値を含む Task&lt;<see cref="AI_CRM.Core.Domain.Entities.Customer"/>&gt;。</returns>
    public Task<Customer> UpdateCustomerAsync(Customer customer) => _repository.UpdateAsync(customer);

    /// <summary>
    /// 指定した顧客 ID に対応する顧客情報の削除を非同期で開始します。
    /// </summary>
    /// <param name="id">削除する顧客の識別子（ID）。</param>
    /// <returns>削除処理を表す Task。</returns>
    public Task DeleteCustomerAsync(int id) => _repository.DeleteAsync(id);

    /// <summary>
    /// 指定したクエリ条件に一致する顧客の件数を非同期で取得します。
    /// </summary>
    /// <param name="query">検索条件を表す <see cref="CustomerSearchQuery"/>。</param>
    /// <returns>該当する顧客数を示す <see cref="Task{Int32}"/>。</returns>
    public Task<int> CountAsync(CustomerSearchQuery query) => _repository.CountAsync(query);

    /// <summary>
    /// 指定した検索クエリに一致する顧客を非同期で取得します。
    /// </summary>
    /// <param name="query">検索条件を表す <see cref="CustomerSearchQuery"/>。</param>
    /// <returns>条件に一致した顧客のコレクションを含む Task。</returns>
    public Task<IEnumerable<Customer>> SearchAsync(CustomerSearchQuery query) => _repository.SearchAsync(query);

    /// <summary>
    /// リポジトリに登録されている顧客の所在地の組み合わせを重複なしで取得します。
    /// </summary>
    /// <returns>
    /// 取得した場所（CustomerLocation）のリストを含む Task&lt;IReadOnlyList&lt;CustomerLocation&gt;&gt;。
    /// </returns>
    public Task<IReadOnlyList<CustomerLocation>> GetDistinctLocationsAsync() => _repository.GetDistinctLocationsAsync();

    /// <summary>
    /// 指定した識別子に対応する顧客情報と関連データを非同期で取得します。
    /// </summary>
    /// <param name="id">取得する顧客の識別子（ID）。</param>
    /// <returns>顧客が見つかった場合はその <see cref="AI_CRM.Core.Domain.Entities.Customer"/> を含む Task、見つからなければ null を含む Task。</returns>
    public Task<Customer?> GetWithDetailsAsync(int id) => _repository.GetWithDetailsAsync(id);

    /// <summary>
    /// 指定した顧客に対して名刺情報を追加します。
    /// </summary>
    /// <param name="customerId">名刺を追加する顧客の ID。</param>
    /// <param name="imagePath">名刺画像の保存先パス。</param>
    /// <param name="side">名刺の表裏を示す値。省略可能。</param>
    /// <param name="sideOrder">名刺の並び順。省略可能。</param>
    /// <param name="source">名刺の取得元を示す文字列。省略可能。</param>
    /// <param name="captureId">モバイルからの取り込みを識別するための任意の識別子。省略可能。</param>
    /// <returns>
    /// 追加された <see cref="AI_CRM.Core.Domain.Entities.BusinessCard"/> インスタンスをラップした Task。
    /// リポジトリが保存したエンティティを返します。
    /// </returns>
    /// <exception cref="InvalidOperationException">BusinessCardRepository が設定されていません。</exception>
    public async Task<BusinessCard> AddBusinessCardAsync(int customerId, string imagePath, string? side = null, int? sideOrder = null, string? source = null, string? captureId = null)
    {
        // The check runs before the card is built, so an unconfigured service fails without
        // creating anything.
        if (_businessCardRepository is null) throw new InvalidOperationException("BusinessCardRepository is not configured.");
        // ScannedAt is stamped with the current UTC time here instead of coming from the caller.
        // Side, order, source and capture id are stored exactly as passed, null included.
        var card = new BusinessCard { CustomerId = customerId, ImagePath = imagePath, ScannedAt = DateTime.UtcNow, Side = side, SideOrder = sideOrder, Source = source, MobileImportCaptureId = captureId };
        // Returns the entity the repository hands back, which is the saved card.
        return await _businessCardRepository.AddAsync(card);
    }

    /// <summary>
    /// 指定した名刺を非同期で削除します。
    /// </summary>
    /// <param name="businessCardId">削除する名刺の識別子（ID）。</param>
    /// <returns>非同期に削除が完了したことを表す <see cref="Task"/>。</returns>
    /// <exception cref="InvalidOperationException">BusinessCardRepository が設定されていない場合にスローされます。</exception>
    public async Task DeleteBusinessCardAsync(int businessCardId)
    {
        // Same configuration check as AddBusinessCardAsync; the delete itself is left to the
        // repository.
        if (_businessCardRepository is null) throw new InvalidOperationException("BusinessCardRepository is not configured.");
        await _businessCardRepository.DeleteAsync(businessCardId);
    }

    /// <summary>
    /// 指定された顧客に関する訪問記録を追加します。
    /// </summary>
    /// <param name="record">追加する訪問記録。CustomerId は内部で指定された顧客のIDで上書きされます。</param>
    /// <returns>追加された訪問記録を返すタスク。</returns>
    public async Task<MeetingRecord> AddMeetingRecordAsync(int customerId, MeetingRecord record)
    {
        // Throws before the record is touched, so the caller's object keeps its own CustomerId
        // when the repository is missing.
        if (_meetingRecordRepository is null) throw new InvalidOperationException("MeetingRecordRepository is not configured.");
        // The customerId argument overwrites whatever the record held. The caller's own object is
        // changed, not a copy.
        record.CustomerId = customerId;
        return await _meetingRecordRepository.AddAsync(record);
    }

    /// <summary>
    /// 会議記録を非同期で更新し、リポジトリが返した更新後の会議記録を返します。
    /// </summary>
    /// <param name="record">更新する会議記録を表す <see cref="AI_CRM.Core.Domain.Entities.MeetingRecord"/> インスタンス。</param>
    /// <returns>更新後の <see cref="AI_CRM.Core.Domain.Entities.MeetingRecord"/> を返す Task。</returns>
    /// <exception cref="InvalidOperationException">MeetingRecordRepository がサービスに設定されていない場合にスローされます。</exception>
    public async Task<MeetingRecord> UpdateMeetingRecordAsync(MeetingRecord record)
    {
        if (_meetingRecordRepository is null) throw new InvalidOperationException("MeetingRecordRepository is not configured.");
        return await _meetingRecordRepository.UpdateAsync(record);
    }

    /// <summary>
    /// 指定した識別子の会議記録を非同期に削除します。
    /// </summary>
    /// <param name="id">削除する会議記録の識別子。</param>
    /// <returns>戻り値は返さない非同期タスク。削除処理の完了を通知します。</returns>
    /// <exception cref="InvalidOperationException">MeetingRecordRepository がサービスに未設定の場合にスローされます。</exception>
    public async Task DeleteMeetingRecordAsync(int id)
    {
        if (_meetingRecordRepository is null) throw new InvalidOperationException("MeetingRecordRepository is not configured.");
        await _meetingRecordRepository.DeleteAsync(id);
    }

    /// <summary>
    /// 指定した顧客に対して、指定した名前とカテゴリのタグを追加します。
    /// </summary>
    /// <param name="customerId">タグを追加する顧客のID。</param>
    /// <param name="tagName">追加するタグの名前。</param>
    /// <param name="category">タグのカテゴリ。</param>
    /// <returns>非同期処理のタスク。</returns>
    /// <exception cref="KeyNotFoundException">指定したIDに対応する顧客が見つからない場合にスローされます。</exception>
    public async Task AddTagAsync(int customerId, string tagName, TagCategory category)
    {
        // AddIndustryTagsAsync reaches this check through its calls here, so it throws the same
        // way when no tag repository is configured.
        if (_tagRepository is null)
            throw new InvalidOperationException("TagRepository is not configured.");

        // The tag is fetched or created before the customer is loaded. A missing customer
        // therefore raises KeyNotFoundException after the tag may already exist.
        var tag = await _tagRepository.GetOrCreateAsync(tagName, category);
        var customer = await _repository.GetWithDetailsAsync(customerId)
            ?? throw new KeyNotFoundException($"Customer {customerId} not found.");

        // Membership is checked by tag id, so adding the same name and category twice leaves one
        // link and skips the save on the second call.
        if (!customer.CustomerTags.Any(ct => ct.TagId == tag.Id))
        {
            customer.CustomerTags.Add(new CustomerTag { CustomerId = customerId, TagId = tag.Id });
            // The whole customer, loaded with details, is written back so the new CustomerTag link
            // is saved with it.
            await _repository.UpdateAsync(customer);
        }
    }

    /// <summary>
    /// 顧客IDおよび業界名（と任意で業界分類ラベル）に基づき、分割した業界名を Industry カテゴリのタグとして顧客に追加します。
    /// </summary>
    /// <param name="customerId">対象の顧客ID。</param>
    /// <param name="industry">業界名（複数可、セパレータで分割可）。分割結果が空の場合は何もしません。</param>
    /// <param name="industryCategoryLabel">業界分類のラベル。指定された場合、追加するIndustryタグに対してこの分類を IndustryCategory として設定します。</param>
    /// <returns>非同期処理のタスク。</returns>
    public async Task AddIndustryTagsAsync(int customerId, string industry, string? industryCategoryLabel)
    {
        // When IndustryTagSplitter returns no parts, the method returns before any repository is
        // touched, so no configuration check happens in that case.
        var parts = IndustryTagSplitter.Split(industry);
        if (parts.Count == 0)
            return;
        // A null, empty or whitespace-only label means no category is set at all. In that case
        // Unknown is only a placeholder that is never used.
        var hasCategory = !string.IsNullOrWhiteSpace(industryCategoryLabel);
        var category = hasCategory
            ? IndustryCategoryHelper.ParseFromLabel(industryCategoryLabel)
            : IndustryCategory.Unknown;
        foreach (var part in parts)
        {
            // Each part is added separately, reloading and saving the customer each time, so a
            // failure partway leaves the earlier parts already tagged.
            await AddTagAsync(customerId, part, TagCategory.Industry);
            if (hasCategory)
                await SetIndustryCategoryOnTagAsync(part, category);
        }
    }

    /// <summary>
    /// 指定した名前を持つ Industry タグの IndustryCategory を、現在 Unknown または null の場合のみ設定します。
    /// </summary>
    /// <param name="tagName">対象のタグ名。</param>
    /// <param name="industryCategory">設定する業界分類。</param>
    /// <returns>非同期操作を表すタスク。内部でタグの更新が行われた場合は更新後まで待機します。</returns>
    public async Task SetIndustryCategoryOnTagAsync(string tagName, IndustryCategory industryCategory)
    {
        if (_tagRepository is null)
            throw new InvalidOperationException("TagRepository is not configured.");
        // The normalized-name lookup runs first and the exact-name lookup is the fallback, so
        // either form finds the tag.
        var tag = await _tagRepository.FindByNormalizedNameAsync(tagName) ?? await _tagRepository.GetByNameAsync(tagName);
        if (tag is null) return;
        // Tags of the same name in other categories are left untouched.
        if (tag.Category != TagCategory.Industry) return;
        // Only a null or Unknown category may be overwritten, so the first real classification
        // wins and later calls with a different category change nothing.
        if (tag.IndustryCategory is null or IndustryCategory.Unknown)
        {
            // The write is skipped when nothing would change, for example when the tag is Unknown
            // and Unknown is passed.
            if (tag.IndustryCategory != industryCategory)
                await _tagRepository.UpdateIndustryCategoryAsync(tag.Id, industryCategory);
        }
    }

    /// <summary>
    /// 指定した顧客からタグを削除します。
    /// </summary>
    /// <param name="customerId">タグを削除する顧客の識別子。</param>
    /// <param name="tagId">顧客から削除するタグの識別子。</param>
    /// <returns>戻り値なし。メソッドは非同期で操作を行います。</returns>
    /// <exception cref="KeyNotFoundException">指定した <paramref name="customerId"/> の顧客が存在しない場合にスローされます。</exception>
    public async Task RemoveTagAsync(int customerId, int tagId)
    {
        // No tag repository is needed here, because removal works only through the customer's
        // loaded CustomerTags.
        var customer = await _repository.GetWithDetailsAsync(customerId)
            ?? throw new KeyNotFoundException($"Customer {customerId} not found.");

        // Only the first link with this tag id is removed. When none exists, the customer is not
        // saved.
        var ct = customer.CustomerTags.FirstOrDefault(ct => ct.TagId == tagId);
        if (ct is not null)
        {
            customer.CustomerTags.Remove(ct);
            await _repository.UpdateAsync(customer);
        }
    }

    /// <summary>
    /// 姓・名、会社名、メールアドレス（複数可）の情報に基づき、重複しているとみられる顧客候補の一覧を非同期で取得します。
    /// </summary>
    /// <param name="lastName">検索に使用する姓。</param>
    /// <param name="firstName">検索に使用する名。</param>
    /// <param name="company">検索に使用する会社名。</param>
    /// <param name="emails">検索に使用するメールアドレス（複数可）。</param>
    /// <returns>取得した候補顧客のコレクションを返すタスク。</returns>
    public Task<IEnumerable<Customer>> GetDuplicateCandidatesAsync(string? lastName, string? firstName, string? company, IEnumerable<string> emails)
        => _repository.GetDuplicateCandidatesAsync(lastName, firstName, company, emails.ToList());

    /// <summary>
    /// 指定したソース顧客ID と ターゲット顧客ID を結合（マージ）します。
    /// </summary>
    /// <param name="sourceId">ターゲットにマージするソースの顧客ID。</param>
    /// <param name="targetId">結合先の顧客ID。</param>
    /// <returns>このメソッドは Task を返し、非同期処理の完了を表します。</returns>
    public Task MergeCustomersAsync(int sourceId, int targetId) => _repository.MergeAsync(sourceId, targetId);

    /// <summary>
    /// 指定した2件の顧客のうち、作成日時が古い方を結合先として新しい方をマージします。
    /// </summary>
    /// <param name="idA">1つ目の顧客のID。</param>
    /// <param name="idB">2つ目の顧客のID。</param>
    /// <remarks>
    /// どちらか一方でも取得できない場合は例外がスローされます。
    /// </remarks>
    /// <returns>非同期タスク。</returns>
    public async Task MergeWithOlderAsTargetAsync(int idA, int idB)
    {
        // Both customers are loaded before anything is merged, so a missing id throws and no merge
        // happens.
        var a = await _repository.GetByIdAsync(idA) ?? throw new KeyNotFoundException($"Customer {idA} not found.");
        var b = await _repository.GetByIdAsync(idB) ?? throw new KeyNotFoundException($"Customer {idB} not found.");
        // The customer with the earlier CreatedAt becomes the target. When both CreatedAt values
        // are equal, idA stays the target and idB is merged into it.
        var (sourceId, targetId) = a.CreatedAt <= b.CreatedAt ? (b.Id, a.Id) : (a.Id, b.Id);
        await _repository.MergeAsync(sourceId, targetId);
    }

    /// <summary>
    /// 指定した顧客の最終連絡日時を更新します。
    /// </summary>
    /// <param name="customerId">更新する顧客の ID。</param>
    /// <param name="contactedAt">設定する最終連絡日時。</param>
    /// <returns>非同期の操作を表す <see cref="Task"/>。</returns>
    public async Task UpdateLastContactedAtAsync(int customerId, DateTime contactedAt)
    {
        // A missing customer is silently ignored here, unlike the tag methods, which throw
        // KeyNotFoundException.
        var customer = await _repository.GetByIdAsync(customerId);
        if (customer is null) return;
        // The value is stored as given, with no comparison to the current LastContactedAt.
        customer.LastContactedAt = contactedAt;
        await _repository.UpdateAsync(customer);
    }

    /// <summary>
    /// 指定したキーワードで名前・会社名による候補を取得し、現在の顧客を除外して統合に使う候補にします。
    /// </summary>
    /// <param name="currentCustomerId">除外する現在の顧客のID。</param>
    /// <param name="keyword">検索キーワード。</param>
    /// <returns>検索候補の顧客一覧を返すタスク。</returns>
    public async Task<IEnumerable<Customer>> SearchForMergeAsync(int currentCustomerId, string keyword)
    {
        // The same keyword is passed as both the name term and the company term.
        var candidates = await _repository.GetByNameAndCompanyAsync(keyword, keyword);
        // The current customer is filtered out lazily: the Where runs each time the returned
        // sequence is enumerated.
        return candidates.Where(c => c.Id != currentCustomerId);
    }

    /// <summary>
    /// 指定した顧客 ID に関連付けられている電話番号を、与えた集合で置き換えます。
    /// </summary>
    /// <param name="customerId">対象顧客の ID。</param>
    /// <param name="phones">顧客に設定する電話番号のコレクション。</param>
    /// <returns>非同期の作業完了を表すタスク。</returns>
    /// <exception cref="InvalidOperationException">PhoneNumberRepository が構成されていない場合にスローされます。</exception>
    public async Task ReplacePhoneNumbersAsync(int customerId, IEnumerable<PhoneNumber> phones)
    {
        if (_phoneNumberRepository is null) throw new InvalidOperationException("PhoneNumberRepository is not configured.");
        // The service only checks configuration and forwards the collection unchanged; how the
        // replacement works is up to the repository.
        await _phoneNumberRepository.ReplaceAllAsync(customerId, phones);
    }

    /// <summary>
    /// 指定した顧客の既存のメールアドレスを、与えられたメールアドレスで置き換えます。
    /// </summary>
    /// <param name="customerId">メールアドレスを置き換える対象の顧客ID。</param>
    /// <param name="emails">顧客に紐づける新しいメールアドレスのコレクション。</param>
    /// <returns>非同期操作の完了を表す Task。</returns>
    /// <exception cref="InvalidOperationException">EmailAddressRepository が未設定の場合にスローされます。</exception>
    public async Task ReplaceEmailAddressesAsync(int customerId, IEnumerable<EmailAddress> emails)
    {
        // Same configuration check and pass-through as ReplacePhoneNumbersAsync, applied to email
        // addresses.
        if (_emailAddressRepository is null) throw new InvalidOperationException("EmailAddressRepository is not configured.");
        await _emailAddressRepository.ReplaceAllAsync(customerId, emails);
    }

    /// <summary>
    /// 姓名が一致し、重複しているとみられる顧客のペア一覧を検出して返します。
    /// </summary>
    /// <returns>
    /// 重複候補の顧客ペアのコレクションを返却するタスク。
    /// 検出結果は顧客リポジトリから取得した全顧客と、除外ペアに基づいて算出されます。
    /// </returns>
    public async Task<IEnumerable<(Customer Original, Customer Duplicate)>> DetectDuplicatesAsync()
    {
        // One snapshot of every customer is taken and grouped in memory, so the cost grows with
        // the whole customer table.
        var all = (await _repository.GetAllAsync()).ToList();
        // The set is empty when no exclusion repository is configured, so every pair found is
        // reported.
        var excluded = await GetExcludedPairsAsync();
        var results = new List<(Customer Original, Customer Duplicate)>();

        // Exact: group by LastName+FirstName
        var exactGroups = all.GroupBy(c => (c.LastName + c.FirstName).Trim())
            .Where(g => !string.IsNullOrEmpty(g.Key) && g.Count() > 1);

        // Every pair inside a group is reported once. A group of three gives the index pairs
        // (0,1), (0,2) and (1,2), and each is kept unless DuplicateExclusion.Normalize of its ids
        // is in the excluded set. The member that comes first in group order is labelled Original.
        foreach (var group in exactGroups)
        {
            var list = group.ToList();
            for (int i = 0; i < list.Count - 1; i++)
                for (int j = i + 1; j < list.Count; j++)
                    if (!excluded.Contains(DuplicateExclusion.Normalize(list[i].Id, list[j].Id)))
                        results.Add((list[i], list[j]));
        }

        // Customers whose combined name is empty never appear, because groups keyed by an empty
        // string are dropped above.
        return results;
    }

    /// <summary>
    /// 指定したペアを重複検出の除外リストへ登録します。
    /// </summary>
    /// <param name="pairs">除外する顧客IDのペアのシーケンス。</param>
    /// <returns>非同期処理の完了を表す Task。除外リポジトリが未設定の場合は何もしません。</returns>
    public Task ExcludeDuplicatePairsAsync(IEnumerable<(int IdA, int IdB)> pairs)
        => _duplicateExclusionRepository?.AddAsync(pairs) ?? Task.CompletedTask;

    /// <summary>
    /// 指定した2つの顧客IDの重複除外を取り消します。
    /// </summary>
    /// <param name="idA">除外解除を行う顧客IDの一つ。</param>
    /// <param name="idB">もう一方の顧客ID。</param>
    /// <returns>
    /// 除外の取り消しを表す Task。除外リポジトリが未設定の場合は何もしない完了済みの Task を返します。
    /// </returns>
    public Task UndoDuplicateExclusionAsync(int idA, int idB)
        => _duplicateExclusionRepository?.RemoveAsync(idA, idB) ?? Task.CompletedTask;

    /// <summary>
    /// The excluded pairs are loaded into a hash set so that each pair check during detection and
    /// merging is a constant-time lookup.
    /// </summary>
    private async Task<HashSet<(int, int)>> GetExcludedPairsAsync()
    {
        // Without a repository, nothing is excluded.
        if (_duplicateExclusionRepository is null) return new HashSet<(int, int)>();
        return (await _duplicateExclusionRepository.GetAllPairsAsync()).ToHashSet();
    }

    /// <summary>
    /// 顧客のセグメントを、引数で指定した値で一括更新します。
    /// </summary>
    /// <param name="segment">設定するセグメントの値。</param>
    /// <returns>更新処理が完了した際に更新された顧客数を返す Task&lt;int&gt;。</returns>
    public Task<int> BulkUpdateSegmentAsync(string? segment) => _repository.BulkUpdateSegmentAsync(segment);

    /// <summary>
    /// 指定した顧客（複数）にタグを非同期で一括追加します。
    /// </summary>
    /// <param name="customerIds">タグを追加する顧客 ID のコレクション。</param>
    /// <param name="tagId">顧客に追加するタグの ID。</param>
    /// <returns>この操作の完了を表す Task（戻り値なし）。</returns>
    public Task BulkAddTagAsync(IEnumerable<int> customerIds, int tagId) => _repository.BulkAddTagAsync(customerIds, tagId);

    /// <summary>
    /// 厳密な重複（氏名と会社名が一致）に該当する顧客をグループ毎に最古のレコードへ自動結合し、結合件数とグループ数を返します。
    /// </summary>
    /// <remarks>
    /// 1 件でもマージした場合は、第1返り値は少なくとも 1 以上になります。
    /// </remarks>
    /// <returns>結合した顧客数（第1要素）とグループ数（第2要素）をタプルで返却します。</returns>
    public async Task<(int MergedCount, int GroupCount)> AutoMergeStrictDuplicatesAsync()
    {
        // All customers are read once before any merge, so later merges do not change which groups
        // are processed.
        var all = (await _repository.GetAllAsync()).ToList();
        var excluded = await GetExcludedPairsAsync();
        // The key is the trimmed concatenation of last and first name plus the trimmed company.
        // Both parts must be non-empty, and a group needs at least two members.
        var duplicateGroups = all
            .GroupBy(c => ((c.LastName + c.FirstName).Trim(), (c.Company ?? "").Trim()))
            .Where(g => !string.IsNullOrEmpty(g.Key.Item1) && !string.IsNullOrEmpty(g.Key.Item2) && g.Count() > 1)
            .ToList();
        int mergedCount = 0;

        foreach (var group in duplicateGroups)
        {
            // Sorting by CreatedAt in ascending order makes the oldest member the target for its
            // whole group.
            var ordered = group.OrderBy(c => c.CreatedAt).ToList();
            var target = ordered[0];

            for (int i = 1; i < ordered.Count; i++)
            {
                // Only the pair formed by this member and the target is checked. A member excluded
                // against the oldest record stays unmerged even if no other pair involving it is
                // excluded.
                if (!excluded.Contains(DuplicateExclusion.Normalize(ordered[i].Id, target.Id)))
                {
                    // Merges run one at a time. If one throws, the loop stops, and merges already
                    // awaited are not undone here.
                    await _repository.MergeAsync(ordered[i].Id, target.Id);
                    mergedCount++;
                }
            }
        }

        // GroupCount counts every qualifying group, including groups where exclusions prevented
        // every merge. For example, one group of three with one member excluded against the target
        // returns (1, 1).
        return (mergedCount, duplicateGroups.Count);
    }
}
