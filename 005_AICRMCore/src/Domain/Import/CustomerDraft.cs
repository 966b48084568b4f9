/*
 * The editable customer fields of one read card or CSV row as they go into an import. Everything
 * is plain text: e-mails and phones are each one comma-separated string, and SNS handles sit in
 * one property per platform plus the free-form and typed extras.
 */
using AI_CRM.Core.Domain.Results;

namespace AI_CRM.Core.Domain.Import;

/// <summary>取込対象の顧客データ（読み取り結果を確認・編集したもの）。</summary>
public class CustomerDraft
{
    public string LastName { get; set; } = "";
    public string FirstName { get; set; } = "";
    public string LastNameKana { get; set; } = "";
    public string FirstNameKana { get; set; } = "";
    public string Company { get; set; } = "";
    public string Title { get; set; } = "";
    public string Address { get; set; } = "";
    public string Prefecture { get; set; } = "";
    public string City { get; set; } = "";
    public string Region { get; set; } = "";
    public string WebUrl { get; set; } = "";
    public string AssignedTo { get; set; } = "";
    public string Segment { get; set; } = "";

    /// <summary>メールアドレス（カンマ区切り、先頭が主アドレス）。</summary>
    public string Emails { get; set; } = "";
    /// <summary>電話番号（カンマ区切り）。</summary>
    public string Phones { get; set; } = "";

    public string SnsLine { get; set; } = "";
    public string SnsFacebook { get; set; } = "";
    public string SnsInstagram { get; set; } = "";
    public string SnsYouTube { get; set; } = "";
    public string SnsTwitter { get; set; } = "";
    public string SnsLinkedIn { get; set; } = "";
    /// <summary>その他 SNS（"TikTok: @taro" などの文字列）。</summary>
    public List<string> SnsOthers { get; set; } = [];
    /// <summary>同じ種類の 2 件目以降など、種類つきの追加 SNS。</summary>
    public List<SnsAccountCandidate> AdditionalSns { get; set; } = [];
}
