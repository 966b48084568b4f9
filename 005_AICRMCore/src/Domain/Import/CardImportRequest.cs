/*
 * Carries an edited business-card record, with its image paths, tags, event and mobile batch
 * details, into an import service, and returns the customer ID with a created flag. The properties
 * are init-only, so a request cannot change once built, and Customer is required, so every object
 * initializer must set it.
 */
using AI_CRM.Core.Domain.Results;

namespace AI_CRM.Core.Domain.Import;

/// <summary>名刺取込の入力。Web（バリデーション後）からサービスへ渡す。</summary>
public sealed record CardImportRequest
{
    /// <summary>OCR結果を編集・選択した顧客データ。</summary>
    public required CustomerDraft Customer { get; init; }

    /// <summary>既存顧客の更新／役職者追加／タグ追記時の対象ID。null なら新規登録。</summary>
    public int? ExistingCustomerId { get; init; }

    /// <summary>表面画像の保存先ファイル。</summary>
    public string? FrontImagePath { get; init; }

    /// <summary>表面OCR由来のバウンディングボックス。</summary>
    public BoundingBox? FrontBox { get; init; }

    /// <summary>裏面（任意）。</summary>
    public string? BackImagePath { get; init; }

    /// <summary>業界タグ。</summary>
    public string? IndustryTag { get; init; }
    public string? IndustryCategoryLabel { get; init; }
    /// <summary>
    /// Needs and Hobbies default to an empty array rather than null, so callers can enumerate them
    /// without a null check.
    /// </summary>
    public IReadOnlyList<string> Needs { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> Hobbies { get; init; } = Array.Empty<string>();

    public int? EventId { get; init; }
    /// <summary>
    /// The default is DateTime.Today taken when the request is created: the local date with its
    /// time set to midnight.
    /// </summary>
    public DateTime ContactDate { get; init; } = DateTime.Today;

    public string? MobileImportCaptureId { get; init; }
    public string? MobileBatchId { get; init; }
    public string? MobileBatchName { get; init; }
    public string? MobileBatchLocation { get; init; }
    public string? Source { get; init; }
}

/// <summary>
/// As a positional record, two results with the same CustomerId and WasCreated compare as equal.
/// </summary>
public sealed record CardImportResult(int CustomerId, bool WasCreated);
