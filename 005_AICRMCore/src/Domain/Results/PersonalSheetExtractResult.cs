/*
 * Adds the sheet-only fields to everything a business card extraction holds, with both lists
 * starting empty rather than null.
 */
namespace AI_CRM.Core.Domain.Results;

/// <summary>パーソナルシートからのAI抽出結果</summary>
public class PersonalSheetExtractResult : BusinessCardExtractResult
{
    public string BusinessDescription { get; set; } = "";
    public string Strengths           { get; set; } = "";
    public List<string> Needs         { get; set; } = [];
    public List<string> Hobbies       { get; set; } = [];
    public string FreeText            { get; set; } = "";
}
