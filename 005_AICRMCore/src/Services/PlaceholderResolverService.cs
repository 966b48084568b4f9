/*
 * Fills double-brace placeholders in template text with customer and optional event details, then
 * fills the sender name and company from secure settings. Missing optional values become empty
 * strings, so placeholders never remain in the output.
 */
using AI_CRM.Core.Domain.Entities;

using AI_CRM.Core.Interfaces;

namespace AI_CRM.Core.Services;

public class PlaceholderResolverService
{
    /// <summary>
    /// Optional; when absent, the sender placeholders resolve to empty strings.
    /// </summary>
    private readonly ISecureSettingsService? _settings;

    /// <summary>自社・自分設定の保存キー（PlaceholderResolverService が唯一の正本）。</summary>
    public const string SenderNameKey = "sender_name";
    public const string SenderCompanyKey = "sender_company";

    public PlaceholderResolverService(ISecureSettingsService? settings = null)
    {
        _settings = settings;
    }
    /// <summary>
    /// The full-name tag joins last and first name with no space, so 山田 and 太郎 give 山田太郎; the event
    /// date uses year, month and day with no zero padding.
    /// </summary>
    public string Resolve(string template, Customer customer, Event? eventContext)
    {
        var result = template
            .Replace("{{氏名}}", $"{customer.LastName}{customer.FirstName}")
            .Replace("{{姓}}", customer.LastName)
            .Replace("{{名}}", customer.FirstName)
            .Replace("{{会社名}}", customer.Company ?? "")
            .Replace("{{役職}}", customer.Title ?? "")
            .Replace("{{メールアドレス}}", customer.EmailAddresses.FirstOrDefault()?.Value ?? "")
            .Replace("{{イベント名}}", eventContext?.Name ?? "")
            .Replace("{{開催日}}", eventContext?.EventDate.ToString("yyyy年M月d日") ?? "")
            .Replace("{{開催場所}}", eventContext?.Location ?? "");

        // Settings are read on every call, so a changed sender name applies to the next resolved
        // message without a restart.
        return ResolveSender(
            result,
            _settings?.Get(SenderNameKey) ?? string.Empty,
            _settings?.Get(SenderCompanyKey) ?? string.Empty);
    }

    /// <summary>
    /// {{自分の名前}} / {{自分の会社}} を、呼び出し側が読み込んだ値で置換する。
    /// 一覧メール生成など、送信経路ごとに送信者情報をどう調達するかが異なる場所から
    /// 呼ばれる共通入口。
    /// </summary>
    public static string ResolveSender(string text, string senderName, string senderCompany)
    {
        return text
            .Replace("{{自分の名前}}", senderName)
            .Replace("{{自分の会社}}", senderCompany);
    }
}
