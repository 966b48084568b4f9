/*
 * Receives the JSON an LLM returns for a participant sheet, with string fields defaulting to empty
 * and list fields to new lists. The extra "industry" property maps a second key onto the same
 * storage as "industryDetail".
 */
using System.Text.Json.Serialization;

namespace AI_CRM.Core.Domain.Results;

/// <summary>
/// 参加者シートからの AI 抽出結果
/// </summary>
public class ParticipantExtractResult
{
    /// <summary>LLMが "industry" キーで返す場合のフォールバック用。IndustryDetail に入る。</summary>
    [JsonPropertyName("industry")]
    public string Industry
    {
        // Reading Industry always returns IndustryDetail, so serialising writes the same text
        // under both "industry" and "industryDetail".
        get => IndustryDetail;
        // Null or empty input is ignored, so an empty "industry" never clears a detail already
        // read. When both keys hold text, the key that comes later in the JSON wins.
        set { if (!string.IsNullOrEmpty(value)) IndustryDetail = value; }
    }

    public string LastName    { get; set; } = "";
    public string FirstName   { get; set; } = "";
    public string LastNameKana  { get; set; } = "";
    public string FirstNameKana { get; set; } = "";
    public string Company       { get; set; } = "";
    public string Title         { get; set; } = "";
    public string Email         { get; set; } = "";
    public string Phone         { get; set; } = "";
    public List<string> Needs   { get; set; } = new();
    public List<string> Hobbies { get; set; } = new();
    public string Address    { get; set; } = "";
    public string Prefecture { get; set; } = "";
    public string City       { get; set; } = "";
    [JsonPropertyName("industryCategory")]
    public string IndustryCategory { get; set; } = "";
    [JsonPropertyName("industryDetail")]
    public string IndustryDetail   { get; set; } = "";
    public string Introducer { get; set; } = "";
}
