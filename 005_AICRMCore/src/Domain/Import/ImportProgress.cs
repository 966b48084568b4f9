/*
 * How far a card-by-card reading got, kept on disk so an interrupted reading can go on. Each file
 * is recorded with its length and write time, so a later run can tell it is still the same file,
 * and with the pages already registered.
 */
using System.Text.Json.Serialization;

namespace AI_CRM.Core.Domain.Import;

/// <summary>取込の中断再開メモ。</summary>
public sealed class ImportProgress
{
    /// <summary>保存形式の版。ストアは 1 のみ読み込む。</summary>
    public int Version { get; set; } = 1;
    public DateTime SavedAt { get; set; }
    public string ImportType { get; set; } = "";
    public string PdfCardMode { get; set; } = "";
    public int? EventId { get; set; }
    public string ImportSegment { get; set; } = "";
    public List<ImportProgressFile> Files { get; set; } = [];

    /// <summary>読み取りを終えていないファイルが残っているか。</summary>
    [JsonIgnore]
    public bool HasRemaining => Files.Any(f => !f.IsFinished);
}

/// <summary>読み取り対象ファイル 1 件の進み具合。</summary>
public sealed class ImportProgressFile
{
    public string FilePath { get; set; } = "";
    /// <summary>ファイルサイズ。ファイルが無ければ -1。</summary>
    public long Length { get; set; }
    public DateTime LastWriteTimeUtc { get; set; }
    /// <summary>PDF の総ページ数。未確定なら null。</summary>
    public int? TotalPages { get; set; }
    /// <summary>登録済みのページ数（次に読むページの番号）。</summary>
    public int CompletedPages { get; set; }
    public bool IsFinished { get; set; }
}
