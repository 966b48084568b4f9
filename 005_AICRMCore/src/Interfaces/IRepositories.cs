/*
 * Repository contracts of the data part (AI_CRM.Data.Repositories), one per aggregate. Each lists
 * the public members of its EF Core implementation; services and view models depend only on these.
 */
using AI_CRM.Core.Domain.Entities;
using AI_CRM.Core.Domain.Enums;
using AI_CRM.Core.Domain.Queries;
using AI_CRM.Core.Domain.Results;

namespace AI_CRM.Core.Interfaces;

/// <summary>顧客の永続化。検索・重複候補・一括更新・連絡先同期用の更新を含む。</summary>
public interface ICustomerRepository
{
    Task<IEnumerable<Customer>> GetAllAsync();
    Task<Customer?> GetByIdAsync(int id);
    Task<Customer> AddAsync(Customer customer);
    Task<Customer> UpdateAsync(Customer customer);
    Task DeleteAsync(int id);
    /// <summary>
    /// SearchAsync and CountAsync take the same CustomerSearchQuery, so a caller can fetch the
    /// matches and their total for one filter.
    /// </summary>
    Task<IEnumerable<Customer>> SearchAsync(CustomerSearchQuery query);
    Task<int> CountAsync(CustomerSearchQuery query);
    /// <summary>有効顧客の (都道府県, 市区町村) の組を重複なく返す。</summary>
    Task<IReadOnlyList<CustomerLocation>> GetDistinctLocationsAsync();
    /// <summary>子（メール・電話・SNS・名刺・タグ等）まで読み込んだ顧客。</summary>
    Task<Customer?> GetWithDetailsAsync(int id);
    Task<IEnumerable<Customer>> GetByNameAndCompanyAsync(string name, string company);
    /// <summary>
    /// Candidates are sought from the name parts, the company and a read-only set of addresses
    /// together. Pairs the user has marked as not duplicates are kept separately by
    /// IDuplicateExclusionRepository.
    /// </summary>
    Task<IEnumerable<Customer>> GetDuplicateCandidatesAsync(
        string lastName,
        string firstName,
        string company,
        IReadOnlyCollection<string> emails);
    Task<IEnumerable<Customer>> GetByCompanyIdAsync(int companyId);
    /// <summary>全顧客の分類を書き換え、更新件数を返す。</summary>
    Task<int> BulkUpdateSegmentAsync(string segment);
    /// <summary>
    /// This adds one tag to many customers in a single call.
    /// </summary>
    Task BulkAddTagAsync(IEnumerable<int> customerIds, int tagId);
    /// <summary>
    /// The contact-sync identifiers (Google resource name, Apple href, Google photo hash) are each
    /// written by their own call. A sync pass can therefore record them without saving the whole
    /// Customer through UpdateAsync.
    /// </summary>
    Task UpdateGoogleResourceNameAsync(int customerId, string googleResourceName);
    Task UpdateAppleContactHrefAsync(int customerId, string appleContactHref);
    Task<List<Customer>> GetAllForContactSyncAsync();
    /// <summary>
    /// The hash is nullable, so a stored photo hash can be cleared.
    /// </summary>
    Task UpdateGooglePhotoHashAsync(int customerId, string? hash);
    /// <summary>source を target へ統合し、source は論理削除（IsActive=false）する。</summary>
    Task MergeAsync(int sourceId, int targetId);
    Task<IReadOnlyList<Customer>> GetActiveWithSnsKindAsync(SnsKind kind);
    /// <summary>
    /// This applies the per-customer plans built for the SNS clean-up. It returns the same
    /// SnsOtherCleanupResult type as ISnsOtherCleanupService.ExecuteAsync.
    /// </summary>
    Task<SnsOtherCleanupResult> ApplySnsOtherCleanupAsync(IReadOnlyList<SnsOtherCleanupCustomerPlan> plans);
}

/// <summary>会社マスタの永続化。</summary>
public interface ICompanyRepository
{
    Task<IEnumerable<Company>> GetAllAsync();
    Task<IEnumerable<Company>> SearchAsync(string keyword);
    Task<Company?> GetByIdAsync(int id);
    Task<Company> AddAsync(Company company);
    Task<Company> UpdateAsync(Company company);
    Task DeleteAsync(int id);
    /// <summary>同名の会社を返し、無ければ作る。</summary>
    Task<Company> GetOrCreateAsync(string name);
}

/// <summary>名刺画像レコードの永続化。</summary>
public interface IBusinessCardRepository
{
    Task<BusinessCard> AddAsync(BusinessCard card);
    Task DeleteAsync(int businessCardId);
}

/// <summary>「重複ではない」と判定された顧客の組。</summary>
public interface IDuplicateExclusionRepository
{
    /// <summary>
    /// Pairs are held as tuples of two customer ids. AddAsync takes many pairs at once, while
    /// RemoveAsync takes one pair as two separate ids.
    /// </summary>
    Task<IReadOnlyCollection<(int, int)>> GetAllPairsAsync();
    Task AddAsync(IEnumerable<(int, int)> pairs);
    Task RemoveAsync(int idA, int idB);
}

/// <summary>顧客のメールアドレス。</summary>
public interface IEmailAddressRepository
{
    /// <summary>顧客のメールアドレスを丸ごと置き換える。</summary>
    Task ReplaceAllAsync(int customerId, IEnumerable<EmailAddress> emails);
}

/// <summary>顧客の電話番号。</summary>
public interface IPhoneNumberRepository
{
    /// <summary>顧客の電話番号を丸ごと置き換える。</summary>
    Task ReplaceAllAsync(int customerId, IEnumerable<PhoneNumber> phones);
}

/// <summary>送信待ちメールのキュー。</summary>
public interface IEmailQueueRepository
{
    /// <summary>
    /// The Mark* methods move one queued item by id to sending, then to sent or failed.
    /// GetUnprocessedAsync returns what is still waiting.
    /// </summary>
    Task AddRangeAsync(IEnumerable<EmailQueueItem> items);
    Task<IReadOnlyList<EmailQueueItem>> GetUnprocessedAsync();
    Task MarkSendingAsync(int id);
    Task MarkSentAsync(int id);
    /// <summary>
    /// The failure call takes the status to record as well as the message, so a failure is not tied
    /// to one fixed status value.
    /// </summary>
    Task MarkFailedAsync(int id, string errorMessage, EmailQueueStatus resultStatus);
    /// <summary>指定日（UTC）に送信済みになった件数。日次上限の判定に使う。</summary>
    Task<int> CountSentOnDateAsync(DateOnly date);
}

/// <summary>イベントと顧客の参加記録。</summary>
public interface IEventRepository
{
    Task<IEnumerable<Event>> GetAllAsync();
    Task<Event?> GetByIdAsync(int id);
    Task<Event> AddAsync(Event ev);
    Task<Event> UpdateAsync(Event ev);
    Task<IEnumerable<Event>> GetByCustomerIdAsync(int customerId);
    Task<IEnumerable<Customer>> GetCustomersByEventIdAsync(int eventId);
    /// <summary>
    /// Participation is added as a whole CustomerEvent but removed by the customer and event ids
    /// alone.
    /// </summary>
    Task AddCustomerEventAsync(CustomerEvent customerEvent);
    Task RemoveCustomerEventAsync(int customerId, int eventId);
    Task DeleteAsync(int id);
}

/// <summary>面談記録。</summary>
public interface IMeetingRecordRepository
{
    Task<IEnumerable<MeetingRecord>> GetByCustomerIdAsync(int customerId);
    Task<IEnumerable<MeetingRecord>> GetAllAsync();
    Task<MeetingRecord> AddAsync(MeetingRecord record);
    Task<MeetingRecord> UpdateAsync(MeetingRecord record);
    Task DeleteAsync(int id);
}

/// <summary>メッセージテンプレートと送信履歴。</summary>
public interface IMessageTemplateRepository
{
    Task<IEnumerable<MessageTemplate>> GetAllAsync();
    Task<IEnumerable<MessageTemplate>> GetByTypeAsync(TemplateType type);
    /// <summary>
    /// This is the only single-template read, and it loads the template's attachments with it.
    /// </summary>
    Task<MessageTemplate?> GetByIdWithAttachmentsAsync(int id);
    Task<MessageTemplate> AddAsync(MessageTemplate template);
    Task<MessageTemplate> UpdateAsync(MessageTemplate template);
    Task DeleteAsync(int id);
    /// <summary>
    /// AddSendHistoryAsync returns the stored record. Histories are read by page and page size, by
    /// customer or by id, and UpdateSendHistoryAsync writes one back.
    /// </summary>
    Task<MessageSendHistory> AddSendHistoryAsync(MessageSendHistory history);
    Task<IEnumerable<MessageSendHistory>> GetSendHistoriesAsync(int page, int pageSize);
    Task<IEnumerable<MessageSendHistory>> GetSendHistoriesByCustomerIdAsync(int customerId);
    Task<MessageSendHistory?> GetSendHistoryByIdAsync(int id);
    Task<MessageSendHistory> UpdateSendHistoryAsync(MessageSendHistory history);
}

/// <summary>モバイル受信箱の取り込みジョブ台帳（CaptureId が主キー）。</summary>
public interface IMobileImportJobRepository
{
    Task<MobileImportJob?> GetAsync(string captureId);
    /// <summary>処理中として挿入する。同じ CaptureId が既にあれば false。</summary>
    Task<bool> TryInsertProcessingAsync(MobileImportJob job);
    Task UpdateAsync(MobileImportJob job);
    Task<IReadOnlyList<MobileImportJob>> GetResumableAsync();
    Task<IReadOnlyList<MobileImportJob>> GetUnsettledAsync();
    Task<IReadOnlySet<string>> GetLiveCaptureIdsAsync();
}

/// <summary>SES プロフィール。</summary>
public interface ISesProfileRepository
{
    Task<SesProfile?> GetByCustomerIdAsync(int customerId);
    /// <summary>
    /// Unlike ISesProfileService.UpsertAsync, this takes the profile alone with no separate
    /// customer id.
    /// </summary>
    Task<SesProfile> UpsertAsync(SesProfile profile);
    Task<IEnumerable<Customer>> GetBySesFilterAsync(SesSearchFilter filter);
}

/// <summary>SES スキルマスタ。</summary>
public interface ISesSkillRepository
{
    Task<IEnumerable<SesSkill>> GetAllAsync();
    /// <summary>
    /// A skill is found or created by name together with category.
    /// </summary>
    Task<SesSkill> GetOrCreateAsync(string name, string category);
    Task<SesSkill> AddAsync(SesSkill skill);
    Task DeleteAsync(int id);
}

/// <summary>タグ。名前は正規化名で同一視する。</summary>
public interface ITagRepository
{
    Task<IEnumerable<Tag>> GetAllAsync();
    Task<Tag?> GetByNameAsync(string name);
    /// <summary>
    /// GetByNameAsync and GetOrCreateAsync take the name as given. FindByNormalizedNameAsync
    /// matches through the normalised form that EnsureNormalizedNamesAsync fills in.
    /// </summary>
    Task<Tag> GetOrCreateAsync(string name, TagCategory category);
    Task<Tag?> FindByNormalizedNameAsync(string name);
    /// <summary>
    /// Each tag comes with its usage count, which tells a caller whether a tag is unused before
    /// DeleteUnusedTagAsync.
    /// </summary>
    Task<IEnumerable<(Tag Tag, int UsageCount)>> GetAllWithUsageCountAsync();
    Task RenameTagAsync(int tagId, string newName);
    /// <summary>
    /// The source tags are merged into the one target tag.
    /// </summary>
    Task MergeTagsAsync(int targetTagId, IEnumerable<int> sourceTagIds);
    Task DeleteUnusedTagAsync(int tagId);
    /// <summary>正規化名の無いタグに補完し、同じ正規化名のタグを統合する。</summary>
    Task EnsureNormalizedNamesAsync();
    Task UpdateIndustryCategoryAsync(int tagId, IndustryCategory? industryCategory);
    /// <summary>
    /// This counts customers, so a customer carrying several of the given tags counts once.
    /// </summary>
    Task<int> CountCustomersWithAnyTagAsync(IReadOnlyCollection<int> tagIds);
    Task<IndustryTagSplitResult> SplitIndustryTagsAsync(IReadOnlyList<IndustryTagSplitPlan> plans);
}

/// <summary>利用者アカウント。</summary>
public interface IUserAccountRepository
{
    /// <summary>
    /// includeInactive defaults to false. Pass true to list deactivated accounts as well.
    /// </summary>
    Task<IEnumerable<UserAccount>> GetAllAsync(bool includeInactive = false);
    Task<UserAccount?> GetByIdAsync(Guid id);
    Task<UserAccount> AddAsync(UserAccount user);
    Task<UserAccount> UpdateAsync(UserAccount user);
    Task<int> CountActiveAsync();
}

/// <summary>監査ログの検索（<see cref="AuditLogQuery"/> の条件・ページで絞る）。</summary>
public interface IAuditLogRepository
{
    /// <summary>
    /// SearchAsync and CountAsync take the same AuditLogQuery, so one filter yields both a page and
    /// its total.
    /// </summary>
    Task<IEnumerable<AuditLog>> SearchAsync(AuditLogQuery query);
    Task<int> CountAsync(AuditLogQuery query);
}
