/*
 * Builds the single JSON value stored as an import's analysis: FromSidecar makes it from the
 * sidecar hints and batch data with no card, WithCard returns a copy with the card filled in, and
 * ToJson writes it. TryParse reads that JSON back through the JsonConstructor and returns null
 * instead of throwing when the text is empty or malformed. Instances are immutable, so adding the
 * card never changes an envelope already held elsewhere.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using AI_CRM.Core.Domain.Results;
using AI_CRM.Core.MobileInbox.Documents;
using AI_CRM.Core.MobileInbox.Validation;

namespace AI_CRM.Core.MobileInbox.Import;

/// <summary>
/// 補助情報付き解析結果の格納形（解析結果の JSON フィールド 1 本に載る）。
/// </summary>
/// <remarks>
/// 数値は Card の LLM 解析で、メモ・タグ・打合せ日は取り込み時に付加する。
/// BusinessCardExtractResult 内部への拡張は
/// しない（逆シリアル化の継ぎ目を増やさない）。
/// </remarks>
public sealed record MobileAnalysisEnvelope
{
    /// <summary>
    /// Null card, capture time, batch fields, note and date are left out of the JSON; on reading,
    /// missing members bind as null through the constructor's nullable parameters and defaults.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new()
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    /// <summary>
    /// 格納形を直接作る。信頼の線は <see cref="MobileImportHints"/> の生成元で
    /// 引く（値は検証済み・サニタイズ済み）。ここでは再検査しない。
    /// </summary>
    [JsonConstructor]
    public MobileAnalysisEnvelope(
        MobileImportHints hints,
        BusinessCardExtractResult? card,
        DateTime? capturedAt,
        string? batchId = null,
        string? batchName = null,
        string? batchLocation = null)
    {
        // No checks here: a value passed straight to the constructor is stored exactly as given,
        // so only FromSidecar applies the sanitizing and ID checks.
        Hints = hints;
        Card = card;
        CapturedAt = capturedAt;
        BatchId = batchId;
        BatchName = batchName;
        BatchLocation = batchLocation;
    }

    /// <summary>取り込み時に付加した人間補助情報（サニタイズ済み）。</summary>
    public MobileImportHints Hints { get; }

    /// <summary>
    /// 名刺の LLM 解析結果。補助情報のみで構造化項目が
    /// 無いときは null。
    /// </summary>
    public BusinessCardExtractResult? Card { get; }

    /// <summary>撮影日時（厳格解析済みの rfc3339）。</summary>
    public DateTime? CapturedAt { get; }

    /// <summary>撮影ロットの安定 ID（uuid_v7）。不正値・欠落は null。</summary>
    public string? BatchId { get; }

    /// <summary>撮影ロットの表示名（サニタイズ済み）。</summary>
    public string? BatchName { get; }

    /// <summary>撮影ロットの場所（サニタイズ・丸め済み）。</summary>
    public string? BatchLocation { get; }

    /// <summary>
    /// 厳格解析済みの補助情報とロット情報から格納形を組み立てる。値の検証・丸め
    /// は各値オブジェクトの責務で、格納形に生データを持ち込まない。
    /// </summary>
    public static MobileAnalysisEnvelope FromSidecar(
        SidecarHints? hints,
        SidecarBatch? batch,
        DateTime? capturedAt)
    {
        // A missing batch passes null for the name and location; both are limited to 200
        // characters, and an empty result is stored as null below.
        var batchName = QuotedDataSanitizer.ToQuotedData(
            batch?.Name, MobileInboxLimits.MaxShortTextLength);
        var batchLocation = QuotedDataSanitizer.ToQuotedData(
            batch?.Location, MobileInboxLimits.MaxShortTextLength);

        // The batch ID is kept only when the batch exists and IsValidUuidV7 accepts it; an invalid
        // ID is dropped on its own while the name and location are still kept.
        return new MobileAnalysisEnvelope(
            MobileImportHints.From(hints),
            card: null,
            capturedAt,
            batch is not null && MobileIdentifier.IsValidUuidV7(batch.Id)
                ? batch.Id
                : null,
            batchName.Length == 0 ? null : batchName,
            batchLocation.Length == 0 ? null : batchLocation);
    }

    /// <summary>格納用の JSON を返す。</summary>
    public string ToJson() => JsonSerializer.Serialize(this, Options);

    /// <summary>
    /// 解析済みの構造化項目を後差し込みする。
    /// </summary>
    public MobileAnalysisEnvelope WithCard(BusinessCardExtractResult card)
        => new(Hints, card, CapturedAt, BatchId, BatchName, BatchLocation);

    /// <summary>格納形を読む。null・破損は null（該当行には人間補助情報なし）。</summary>
    public static MobileAnalysisEnvelope? TryParse(string? json)
    {
        // Null and "" return null without calling the serializer.
        if (string.IsNullOrEmpty(json))
        {
            return null;
        }

        try
        {
            // The JSON text "null" yields null without an exception; only JsonException is caught,
            // so any other exception from deserializing propagates to the caller.
            return JsonSerializer.Deserialize<MobileAnalysisEnvelope>(json, Options);
        }
        catch (JsonException)
        {
            // 取り込み全体を巻き込まず、補助情報なしで見せる。
            return null;
        }
    }
}
