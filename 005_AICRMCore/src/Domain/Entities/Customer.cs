/*
 * The customer (お客様) and the rows that hang off one customer: e-mail addresses, phone numbers,
 * SNS accounts, scanned business cards and meeting records. A customer is soft-deleted through
 * IsActive; the child rows go with the customer when it is removed for good.
 */
using AI_CRM.Core.Domain.Enums;

namespace AI_CRM.Core.Domain.Entities;

/// <summary>お客様。</summary>
public class Customer
{
    public int Id { get; set; }
    /// <summary>
    /// LastName and FirstName start empty rather than null, so Name can join them without null
    /// checks; with LastName "山田" and FirstName empty, the joined "山田 " is trimmed to "山田".
    /// </summary>
    public string LastName { get; set; } = string.Empty;
    public string FirstName { get; set; } = string.Empty;
    public string? LastNameKana { get; set; }
    public string? FirstNameKana { get; set; }
    /// <summary>会社名（自由入力）。会社マスタは <see cref="CompanyMaster"/>。</summary>
    public string? Company { get; set; }
    /// <summary>
    /// Optional link to a Company row, where null means no master company is linked. The free-text
    /// Company is a separate property, and nothing in this class keeps the two in step.
    /// </summary>
    public int? CompanyId { get; set; }
    public Company? CompanyMaster { get; set; }
    public string? Title { get; set; }
    public string? Address { get; set; }
    public string? WebUrl { get; set; }
    /// <summary>分類（一般、SES などの名前で保存）。</summary>
    public string? Segment { get; set; }
    /// <summary>重要度。</summary>
    public string? Rank { get; set; }
    public string? Region { get; set; }
    public string? Prefecture { get; set; }
    public string? City { get; set; }
    public string? Industry { get; set; }
    /// <summary>担当者名（自由入力）。</summary>
    public string? AssignedTo { get; set; }
    /// <summary>
    /// The assigned member as a Guid, the key type of member accounts, kept beside the free-text
    /// AssignedTo; either may be set without the other.
    /// </summary>
    public Guid? AssignedUserId { get; set; }
    public string? Memo { get; set; }
    /// <summary>false なら削除済み（論理削除）。</summary>
    public bool IsActive { get; set; } = true;
    /// <summary>メール配信の対象外。</summary>
    public bool IsOptedOut { get; set; }
    /// <summary>
    /// Null until a contact time is recorded; unlike CreatedAt it has no default.
    /// </summary>
    public DateTime? LastContactedAt { get; set; }
    /// <summary>
    /// Defaults to the UTC time at which the object is constructed, so a new customer has a
    /// creation time even when the caller sets none.
    /// </summary>
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public DateTime? UpdatedAt { get; set; }
    /// <summary>Google 連絡先のリソース名（people/…）。</summary>
    public string? GoogleResourceName { get; set; }
    /// <summary>Google へ送った写真のハッシュ（同じ写真の再送を避ける）。</summary>
    public string? GooglePhotoHash { get; set; }
    /// <summary>iCloud 連絡先（CardDAV）の href。</summary>
    public string? AppleContactHref { get; set; }

    /// <summary>表示名（姓 名）。</summary>
    public string Name => (LastName + " " + FirstName).Trim();

    /// <summary>
    /// Every child collection starts as an empty list, so a new customer can take children with Add
    /// and be enumerated without null checks.
    /// </summary>
    public ICollection<EmailAddress> EmailAddresses { get; set; } = new List<EmailAddress>();
    public ICollection<PhoneNumber> PhoneNumbers { get; set; } = new List<PhoneNumber>();
    public ICollection<SnsAccount> SnsAccounts { get; set; } = new List<SnsAccount>();
    public ICollection<BusinessCard> BusinessCards { get; set; } = new List<BusinessCard>();
    public ICollection<MeetingRecord> MeetingRecords { get; set; } = new List<MeetingRecord>();
    public ICollection<CustomerTag> CustomerTags { get; set; } = new List<CustomerTag>();
    public ICollection<CustomerEvent> CustomerEvents { get; set; } = new List<CustomerEvent>();
    public ICollection<CustomerSesSkill> CustomerSesSkills { get; set; } = new List<CustomerSesSkill>();
    /// <summary>SES プロフィール（1:1、無ければ null）。</summary>
    public SesProfile? SesProfile { get; set; }
}

/// <summary>メールアドレス。</summary>
public class EmailAddress
{
    public int Id { get; set; }
    public int CustomerId { get; set; }
    public string Value { get; set; } = string.Empty;
    public string? Label { get; set; }
    /// <summary>
    /// Nothing in this class limits how many of one customer's addresses are marked primary.
    /// </summary>
    public bool IsPrimary { get; set; }
}

/// <summary>電話番号。</summary>
public class PhoneNumber
{
    public int Id { get; set; }
    public int CustomerId { get; set; }
    public string Value { get; set; } = string.Empty;
    public string? Label { get; set; }
}

/// <summary>SNS アカウント。</summary>
public class SnsAccount
{
    public int Id { get; set; }
    public int CustomerId { get; set; }
    /// <summary>
    /// Names the SNS service that HandleOrUrl belongs to.
    /// </summary>
    public SnsKind Kind { get; set; }
    /// <summary>ID またはプロフィール URL。</summary>
    public string HandleOrUrl { get; set; } = string.Empty;
}

/// <summary>名刺画像 1 枚。</summary>
public class BusinessCard
{
    public int Id { get; set; }
    public int CustomerId { get; set; }
    /// <summary>名刺画像フォルダからの相対パス。</summary>
    public string ImagePath { get; set; } = string.Empty;
    /// <summary>
    /// Has no initializer, so it is DateTime.MinValue until something sets it.
    /// </summary>
    public DateTime ScannedAt { get; set; }
    /// <summary>表/裏の別。</summary>
    public string? Side { get; set; }
    /// <summary>同じお客様の名刺の並び順（表 0、裏 1）。</summary>
    public int? SideOrder { get; set; }
    /// <summary>取り込み元。</summary>
    public string? Source { get; set; }
    /// <summary>スマホ受信箱から取り込んだときのキャプチャ ID。</summary>
    public string? MobileImportCaptureId { get; set; }
}

/// <summary>やりとりの記録。</summary>
public class MeetingRecord
{
    public int Id { get; set; }
    public int CustomerId { get; set; }
    public Customer Customer { get; set; }
    public string Title { get; set; } = string.Empty;
    /// <summary>
    /// Like ScannedAt, this starts at DateTime.MinValue unless set, while Title and MarkdownBody
    /// start empty rather than null.
    /// </summary>
    public DateTime MeetingAt { get; set; }
    /// <summary>本文（Markdown）。</summary>
    public string MarkdownBody { get; set; } = string.Empty;
}
