/*
 * Contracts of the application services the view models call: companies, events, templates, SES
 * profiles, users and the signed-in user, custom fields, tag and SNS clean-ups, kana backfill,
 * export, mail sending with its attachments, and the start-up/exit maintenance.
 */
using AI_CRM.Core.Domain.Entities;
using AI_CRM.Core.Domain.Enums;
using AI_CRM.Core.Domain.Queries;
using AI_CRM.Core.Domain.Results;

namespace AI_CRM.Core.Interfaces;

/// <summary>会社マスタの操作。</summary>
public interface ICompanyService
{
    /// <summary>
    /// GetAllAsync and SearchAsync return an IEnumerable rather than a list. A caller that walks
    /// the result more than once can materialise it first.
    /// </summary>
    Task<IEnumerable<Company>> GetAllAsync();
    Task<IEnumerable<Company>> SearchAsync(string keyword);
    /// <summary>
    /// The result type is nullable, so callers must handle the case where no company exists for the
    /// given id.
    /// </summary>
    Task<Company?> GetByIdAsync(int id);
    Task<Company> CreateAsync(Company company);
    Task<Company> UpdateAsync(Company company);
    Task DeleteAsync(int id);
    /// <summary>
    /// This takes only a name, and its result is not nullable, so the caller gets a company whether
    /// or not one existed. It carries the same contract as ICompanyRepository.GetOrCreateAsync:
    /// return the company with that name, or create it.
    /// </summary>
    Task<Company> GetOrCreateAsync(string name);
}

/// <summary>イベントと参加者の紐付け。</summary>
public interface IEventService
{
    Task<IEnumerable<Event>> GetAllEventsAsync();
    Task<Event?> GetEventByIdAsync(int id);
    Task<Event> CreateEventAsync(Event ev);
    /// <summary>顧客をイベントの参加者として記録する（出会った日時・メモ付き）。</summary>
    Task LinkCustomerAsync(int customerId, int eventId, DateTime metAt, string? notes = null);
    /// <summary>
    /// Removal is keyed by the customer and event ids alone, without the metAt time or notes given
    /// to LinkCustomerAsync. IEventRepository.RemoveCustomerEventAsync takes the same pair.
    /// </summary>
    Task UnlinkCustomerAsync(int customerId, int eventId);
    /// <summary>
    /// This returns customers, not link records. The metAt time and notes recorded by
    /// LinkCustomerAsync are not part of this result.
    /// </summary>
    Task<IEnumerable<Customer>> GetParticipantsAsync(int eventId);
    Task DeleteEventAsync(int id);
}

/// <summary>メッセージテンプレートの操作。</summary>
public interface IMessageTemplateService
{
    Task<IEnumerable<MessageTemplate>> GetAllTemplatesAsync();
    Task<IEnumerable<MessageTemplate>> GetTemplatesByTypeAsync(TemplateType type);
    Task<MessageTemplate?> GetTemplateByIdAsync(int id);
    Task<MessageTemplate> CreateTemplateAsync(MessageTemplate template);
    /// <summary>
    /// Unlike CreateTemplateAsync, the result here is nullable. An update can yield no template, so
    /// callers must check for null.
    /// </summary>
    Task<MessageTemplate?> UpdateTemplateAsync(MessageTemplate template);
    Task DeleteTemplateAsync(int id);
}

/// <summary>SES プロフィールと配信停止。</summary>
public interface ISesProfileService
{
    Task<SesProfile?> GetByCustomerIdAsync(int customerId);
    /// <summary>
    /// This is an upsert, so one call serves both a customer with no profile yet (see the nullable
    /// GetByCustomerIdAsync) and one that already has a profile. The customer id is passed beside
    /// the profile, whereas ISesProfileRepository.UpsertAsync takes the profile alone.
    /// </summary>
    Task<SesProfile> UpsertAsync(int customerId, SesProfile profile);
    Task<IEnumerable<Customer>> SearchBySesFilterAsync(SesSearchFilter filter);
    /// <summary>
    /// OptOutAsync and OptInAsync are a pair. Both take only the customer id and return nothing.
    /// </summary>
    Task OptOutAsync(int customerId);
    Task OptInAsync(int customerId);
}

/// <summary>このアプリを操作中の利用者（ログイン状態）。</summary>
public interface ICurrentUserService
{
    /// <summary>
    /// The type is nullable, so readers must handle the signed-out state. IsSignedIn and IsAdmin
    /// are the shorter questions a view can ask instead.
    /// </summary>
    UserAccount? CurrentUser { get; }
    bool IsAdmin { get; }
    bool IsSignedIn { get; }
    /// <summary>サインイン・サインアウトのたびに発生する。</summary>
    event EventHandler? CurrentUserChanged;
    /// <summary>
    /// Views that depend on the user subscribe to CurrentUserChanged, which fires on every SignIn
    /// and SignOut, instead of polling CurrentUser.
    /// </summary>
    void SignIn(UserAccount user);
    void SignOut();
}

/// <summary>チーム利用者の追加・停止・権限変更と PIN の照合。</summary>
public interface IUserAccountService
{
    /// <summary>
    /// The PIN is passed as a string, so leading zeros are kept. The bool result gives callers no
    /// way to tell a wrong PIN from an unknown user id.
    /// </summary>
    Task<bool> VerifyPinAsync(Guid userId, string pin);
    /// <summary>
    /// The four calls that change accounts return a UserOperationResult for callers to inspect.
    /// Only the PIN check returns a plain bool.
    /// </summary>
    Task<UserOperationResult> AddUserAsync(string displayName, UserRole role, string pin);
    Task<UserOperationResult> DeactivateUserAsync(Guid userId);
    Task<UserOperationResult> ChangeRoleAsync(Guid userId, UserRole role);
    Task<UserOperationResult> ResetPinAsync(Guid userId, string pin);
}

/// <summary>カスタム項目の定義と顧客ごとの値。</summary>
public interface ICustomFieldService
{
    Task<IEnumerable<CustomFieldDefinition>> GetDefinitionsAsync();
    Task<CustomFieldDefinition> CreateDefinitionAsync(CustomFieldDefinition def);
    Task<CustomFieldDefinition> UpdateDefinitionAsync(CustomFieldDefinition def);
    Task DeleteDefinitionAsync(int id);
    Task<IEnumerable<CustomFieldValue>> GetValuesAsync(int customerId);
    /// <summary>
    /// The value parameter is nullable, and GetValuesDictAsync likewise maps each field key to a
    /// nullable value.
    /// </summary>
    Task SetValueAsync(int customerId, int definitionId, string? value);
    /// <summary>項目キー → 値の辞書。</summary>
    Task<Dictionary<string, string?>> GetValuesDictAsync(int customerId);
}

/// <summary>SNS メッセージ文面の差し込み。</summary>
public interface ISnsMessageService
{
    /// <summary>
    /// This call is synchronous and takes the template text, customer and event as arguments, so
    /// resolving a message needs no store access through this contract. eventContext may be null
    /// when a message is not tied to an event.
    /// </summary>
    string ResolveMessage(string template, Customer customer, Event? eventContext);
}

/// <summary>SNS「その他」欄の整理（プレビューしてから実行）。</summary>
public interface ISnsOtherCleanupService
{
    /// <summary>
    /// This is a two-step contract. ExecuteAsync takes the preview object, so a caller runs
    /// PreviewAsync first and passes its result on.
    /// </summary>
    Task<SnsOtherCleanupPreview> PreviewAsync();
    Task<SnsOtherCleanupResult> ExecuteAsync(SnsOtherCleanupPreview preview);
}

/// <summary>複数業種をまとめた業種タグの分割（プレビューしてから実行）。</summary>
public interface IIndustryTagSplitService
{
    /// <summary>
    /// This has the same preview-then-execute shape as the SNS clean-up: the preview returned here
    /// is the argument that ExecuteAsync needs.
    /// </summary>
    Task<IndustryTagSplitPreview> PreviewAsync();
    Task<IndustryTagSplitResult> ExecuteAsync(IndustryTagSplitPreview preview);
}

/// <summary>フリガナの無い顧客に読みを補う。</summary>
public interface IKanaBackfillService
{
    /// <summary>
    /// Both parameters are optional. Progress is reported as (done, total) pairs, and the token
    /// allows the backfill to be cancelled.
    /// </summary>
    Task<KanaBackfillResult> BackfillAsync(
        IProgress<(int done, int total)>? progress = null,
        CancellationToken cancellationToken = default);
}

/// <summary>顧客一覧の書き出し（CSV / Excel のバイト列）。</summary>
public interface IExportService
{
    /// <summary>
    /// Both exports return the whole file as a byte array, leaving the caller to write or save it.
    /// </summary>
    Task<byte[]> ExportToCsvAsync(IEnumerable<Customer> customers);
    Task<byte[]> ExportToExcelAsync(IEnumerable<Customer> customers);
}

/// <summary>個別メールの一括送信。</summary>
public interface IEmailSendService
{
    /// <summary>顧客ごとに差し込みをして送り、送信履歴（宛先ごとの結果付き）を返す。</summary>
    Task<MessageSendHistory> SendBulkIndividualAsync(
        List<Customer> customers,
        string subject,
        string body,
        bool isHtml,
        List<string> attachmentPaths,
        MessageTemplate? sourceTemplate,
        Event? eventContext,
        IProgress<(int Current, int Total, string Name)> progress);
}

/// <summary>テンプレート添付ファイルの保管。</summary>
public interface IAttachmentService
{
    /// <summary>上限を超えるサイズなら利用者向けの文言で InvalidOperationException を投げる。</summary>
    void ValidateAttachmentSize(long sizeBytes);
    /// <summary>ファイルを添付保管フォルダへ複写し、複写先とサイズを返す。</summary>
    Task<(string storedPath, long sizeBytes)> StoreAttachmentAsync(string sourcePath);
    /// <summary>
    /// Pass the storedPath that StoreAttachmentAsync returned, not the user's original source path.
    /// </summary>
    void DeleteAttachment(string storedPath);
}

/// <summary>起動時・終了時の保守処理。</summary>
public interface IStartupMaintenanceService
{
    /// <summary>pending_restore.db があれば aicrm.db と差し替える（DB を開く前に呼ぶ）。差し替えたら true。</summary>
    bool ApplyPendingRestore();
    /// <summary>求められれば V1 バックアップを作り、マイグレーションを適用し、タグの正規化名を補完する。</summary>
    Task PrepareDatabaseAsync(bool createV1Backup);
    /// <summary>送信待ちのメールを日次上限の範囲で送る。送れた件数を返す。</summary>
    Task<int> SendQueuedEmailsAsync(CancellationToken ct);
    /// <summary>一時フォルダ（%TEMP%/AI-CRM/pdf-pages, previews）を掃除する。</summary>
    void CleanTempFolders();
}
