/*
 * Request and result shapes for kana name generation. Each request item carries a person's names
 * plus company and email, and each result carries only the two kana names, tied back to its
 * request by the shared Id.
 */
namespace AI_CRM.Core.Domain.Results;

/// <summary>ローマ字→カタカナ変換の 1 件リクエスト（個人名限定）。</summary>
public class KanaGenerateRequestItem
{
    public int    Id        { get; set; }
    public string LastName  { get; set; } = "";
    public string FirstName { get; set; } = "";
    public string Company   { get; set; } = "";
    public string Email     { get; set; } = "";
}

public class KanaGenerateResult
{
    public int    Id             { get; set; }
    public string LastNameKana   { get; set; } = "";
    public string FirstNameKana  { get; set; } = "";
}
