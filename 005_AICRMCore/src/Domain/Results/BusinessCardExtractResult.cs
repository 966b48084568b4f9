/*
 * Receives the JSON the reader returns for one business card, with strings defaulting to empty
 * and lists to new lists. "industry", when sent, fills the same storage as "industryDetail", and
 * Industry reads it back as the industry tag. The box is set only for cards found on a photo of
 * several, and NotSamePerson flags a front and back that belong to different people. The class
 * must round-trip through System.Text.Json, as it is also stored inside mobile-import analyses.
 */
namespace AI_CRM.Core.Domain.Results;

/// <summary>名刺からの AI 抽出結果</summary>
public class BusinessCardExtractResult
{
    public string LastName      { get; set; } = "";
    public string FirstName     { get; set; } = "";
    public string LastNameKana  { get; set; } = "";
    public string FirstNameKana { get; set; } = "";
    public string Company       { get; set; } = "";
    public string Title         { get; set; } = "";
    public List<string> Emails  { get; set; } = [];
    public List<string> Phones  { get; set; } = [];
    public string Address       { get; set; } = "";
    public string Prefecture    { get; set; } = "";
    public string City          { get; set; } = "";
    public string Url           { get; set; } = "";

    /// <summary>業種の大分類（IndustryCategory の表示名）。</summary>
    public string IndustryCategory { get; set; } = "";
    /// <summary>具体的な業種名。</summary>
    public string IndustryDetail   { get; set; } = "";

    /// <summary>業種タグ。IndustryDetail と同じ値（"industry" キーで返された場合もここに入る）。</summary>
    public string Industry
    {
        get => IndustryDetail;
        // An empty "industry" never clears a detail already read.
        set { if (!string.IsNullOrEmpty(value)) IndustryDetail = value; }
    }

    public SnsExtractResult Sns { get; set; } = new();

    /// <summary>複数枚を撮影した画像内での名刺の位置。1 枚の読み取りでは null。</summary>
    public BoundingBox? Box { get; set; }

    /// <summary>表と裏が別人の名刺と判定された。</summary>
    public bool NotSamePerson { get; set; }
}
