/*
 * Contracts of card scanning and importing: the reading service and its scan quota, image shrinking,
 * QR decoding, PDF page rendering, the scan folder, the card image store, contact photos, the two
 * CSV readers and the stores that keep an interrupted import.
 */
using AI_CRM.Core.Domain.Import;
using AI_CRM.Core.Domain.Results;

namespace AI_CRM.Core.Interfaces;

/// <summary>名刺・シート・参加者名簿の読み取りと読み仮名の生成（集約サーバー経由）。</summary>
public interface ICardScanService
{
    Task<BusinessCardExtractResult?> AnalyzeBusinessCardAsync(string imagePath);
    /// <summary>取り込み用。冪等キーを付けて送り、二重計上を防ぐ。</summary>
    Task<BusinessCardExtractResult?> AnalyzeBusinessCardForImportAsync(string imagePath, string idempotencyKey);
    Task<BusinessCardExtractResult?> AnalyzeBusinessCardBothSidesAsync(string frontImagePath, string backImagePath);
    Task<BusinessCardExtractResult?> AnalyzeBusinessCardBothSidesForImportAsync(string frontImagePath, string backImagePath, string idempotencyKey);
    Task<PersonalSheetExtractResult?> AnalyzePersonalSheetAsync(string imagePath);
    Task<IList<ParticipantExtractResult>?> AnalyzeParticipantListAsync(string imagePath);
    Task<IList<BusinessCardExtractResult>?> AnalyzeMultipleBusinessCardsAsync(string imagePath);
    Task<IList<ParticipantExtractResult>?> AnalyzeParticipantListCsvAsync(
        string csvPath,
        Dictionary<string, string> columnMapping);
    Task<List<KanaGenerateResult>> GenerateKanaBatchAsync(IReadOnlyList<KanaGenerateRequestItem> items);
}

/// <summary>今月の読み取り枠の残量（サーバー応答で更新し、購読者へ通知する）。</summary>
public interface IScanQuotaState
{
    int? Remaining { get; }
    int? Limit { get; }
    int? Count { get; }
    DateTime? UpdatedUtc { get; }
    event EventHandler? Changed;
    void Update(int? remaining, int? limit, int? count);
}

/// <summary>送信前に画像の長辺を縮めて再エンコードする。</summary>
public interface IScanImageOptimizer
{
    /// <summary>縮小した画像。null なら元画像をそのまま使う。</summary>
    OptimizedImage? Optimize(string imagePath, int maxLongEdge);
}

/// <summary>画像中の QR コードの読み取り。</summary>
public interface IQrCodeReader
{
    /// <summary>読めた QR コード（位置は画像に対する 0〜1 の割合）。</summary>
    IReadOnlyList<QrCodeResult> Read(string imagePath);
}

/// <summary>PDF の各ページを一時 PNG に描画する。</summary>
public interface IPdfPageRenderer
{
    Task<IReadOnlyList<string>> RasterizePagesAsync(string pdfPath, int width = 1654, CancellationToken ct = default);
    /// <summary><see cref="RasterizePagesAsync"/> が作った一時ファイルを破棄する。</summary>
    void CleanupTemp(IEnumerable<string> pagePaths);
}

/// <summary>スキャナーの保存先フォルダ。</summary>
public interface IScanFolderResolver
{
    /// <summary>設定で指定したフォルダ、無ければ <see cref="GetDefaultFolder"/>。</summary>
    string GetScanFolder();
    string GetDefaultFolder();
}

/// <summary>名刺画像の保存（画像ルート配下、顧客ごと）と切り抜きプレビュー。</summary>
public interface IBusinessCardImageStore
{
    string ImageRoot { get; }
    /// <summary>画像ルートからの相対パスを絶対パスにする（絶対パスはそのまま）。</summary>
    string ResolvePath(string relativeOrAbsolute);
    /// <summary>切り抜いて保存し、画像ルートからの相対パスを返す。</summary>
    string SaveCropped(string sourcePath, int customerId, BoundingBox box);
    /// <summary>切り抜いた一時 PNG のパス。元ファイルが読めなければ null。</summary>
    string? CreateCroppedPreview(string sourcePath, BoundingBox box, int maxWidth = 0);
}

/// <summary>連絡先の顔写真（正方形 JPEG）を作る。</summary>
public interface IContactPhotoBuilder
{
    byte[]? BuildSquarePhoto(string imagePath, int edge = 500);
}

/// <summary>連絡先 CSV の読み取り。</summary>
public interface IContactsCsvImportService
{
    Task<IList<ContactImportResult>> ParseAsync(string csvPath);
}

/// <summary>HubSpot の顧客 CSV の読み取り。</summary>
public interface IHubSpotCsvImportService
{
    Task<IList<HubSpotContactResult>> ParseAsync(string csvPath);
}

/// <summary>取り込みエラーの続き用ドラフトの保存先。</summary>
public interface IImportDraftStore
{
    ImportDraft? Load();
    void Save(ImportDraft draft);
    void Delete();
}

/// <summary>取り込みの中断再開メモの保存先。</summary>
public interface IImportProgressStore
{
    ImportProgress? Load();
    void Save(ImportProgress progress);
    void Delete();
}
