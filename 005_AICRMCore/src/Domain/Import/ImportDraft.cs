/*
 * The read rows of an import saved to disk, so a reading that stopped on errors can be reviewed
 * and registered later. A draft item is a customer draft plus its images, tags and row flags;
 * enum choices are kept by name, and PendingCount counts the rows not registered yet.
 */
using System.Text.Json.Serialization;
using AI_CRM.Core.Domain.Results;

namespace AI_CRM.Core.Domain.Import;

/// <summary>取込の読み取り結果の保存形（続きから登録するためのドラフト）。</summary>
public sealed class ImportDraft
{
    /// <summary>保存形式の版。ストアは 1 のみ読み込む。</summary>
    public int Version { get; set; } = 1;
    public DateTime SavedAt { get; set; }
    /// <summary>取込種別（ImportType の名前）。</summary>
    public string ImportType { get; set; } = "";
    /// <summary>PDF 名刺の読み取り方（PdfCardImportMode の名前）。</summary>
    public string PdfCardMode { get; set; } = "";
    public int? EventId { get; set; }
    public bool IsCreatingNewEvent { get; set; }
    public string NewEventName { get; set; } = "";
    public DateTime NewEventDate { get; set; }
    public string NewEventLocation { get; set; } = "";
    /// <summary>前回の取込で作成済みのイベント。</summary>
    public int? CreatedEventId { get; set; }
    public string ImportSegment { get; set; } = "";
    /// <summary>PDF から書き出したページ画像（行が参照する一時ファイル）。</summary>
    public List<string> TempPageFiles { get; set; } = [];
    public List<ImportDraftItem> Items { get; set; } = [];

    /// <summary>まだ登録されていない行の数。</summary>
    [JsonIgnore]
    public int PendingCount => Items.Count(i => !i.IsImported);
}

/// <summary>ドラフトの 1 行。</summary>
public sealed class ImportDraftItem : CustomerDraft
{
    public string SourceFilePath { get; set; } = "";
    public string? BackImagePath { get; set; }
    /// <summary>元画像内の名刺の位置。</summary>
    public BoundingBox? Box { get; set; }
    public string IndustryTag { get; set; } = "";
    public string IndustryCategoryLabel { get; set; } = "";
    public List<string> Needs { get; set; } = [];
    public List<string> Hobbies { get; set; } = [];
    public bool IsSelected { get; set; }
    public bool IsImported { get; set; }
}
