/*
 * Builds the footer for outgoing mail. Settings are read from a settings store, and Append adds a
 * signature and an opt-out note unless matching text is already in the body. The check compares
 * HTML-decoded text with all whitespace removed. The footer is added as plain paragraphs or as
 * encoded HTML paragraphs.
 */
using System.Net;
using System.Text.RegularExpressions;
using AI_CRM.Core.Interfaces;

namespace AI_CRM.Core.Services;

/// <summary>
/// メール送信時の署名・配信停止案内の「設定値」。永続化は設定ストア（mail_* キー）で行う。
/// </summary>
public sealed record EmailFooterSettings(bool AppendSignature, string Signature, bool AppendOptOutNote)
{
    /// <summary>
    /// Load treats each flag as on unless its stored value is exactly "0", so an unset key enables
    /// it. An unset signature becomes empty.
    /// </summary>
    public const string SignatureKey = "mail_signature";
    public const string AppendSignatureKey = "mail_signature_enabled";
    public const string AppendOptOutNoteKey = "mail_optout_note_enabled";

    /// <summary>
    /// 設定ストアからフッター設定を読み込みます。各フラグは値が "0" の場合のみ無効になります。
    /// </summary>
    public static EmailFooterSettings Load(ISecureSettingsService settings) => new(
        settings.Get(AppendSignatureKey) != "0",
        settings.Get(SignatureKey) ?? string.Empty,
        settings.Get(AppendOptOutNoteKey) != "0");

    /// <summary>
    /// なにもしない設定（フッターを付加しない）。
    /// </summary>
    public static EmailFooterSettings None { get; } = new(false, string.Empty, false);
}

/// <summary>
/// 送信メール本文の末尾に署名・配信停止案内を付加するサービス。
/// </summary>
public static class EmailFooterComposer
{
    /// <summary>
    /// The note contains one of the OptOutPhrases, so a body that already carries it is not given
    /// it twice.
    /// </summary>
    public const string OptOutNote = "※今後このようなご案内が不要な場合は、お手数ですがこのメールにご返信ください。";

    /// <summary>
    /// 既に配信停止案内・署名相当の文言が含まれているかを見て重複付加を避けながら、
    /// 設定に従って署名または配信停止案内を末尾に付加した新しい本文を返します。
    /// </summary>
    /// <param name="body">元のメール本文。</param>
    /// <param name="isHtml">本文が HTML かどうか。</param>
    /// <param name="settings">フッター設定。</param>
    public static string Append(string body, bool isHtml, EmailFooterSettings settings)
    {
        var blocks = new List<string>();
        // For HTML bodies, tags are replaced by spaces and entities are decoded before comparing,
        // so markup never hides an existing signature.
        var plainBody = Normalize(isHtml ? StripHtml(body) : body);

        // Line endings are unified, and surrounding newlines, spaces and ideographic spaces are
        // trimmed. A signature that is blank after this is never added.
        var signature = settings.Signature.Replace("\r\n", "\n").Trim('\n', '\r', ' ', '\u3000');
        if (settings.AppendSignature && signature.Length > 0
            && !plainBody.Contains(Normalize(signature), StringComparison.Ordinal))
        {
            blocks.Add(signature);
        }

        if (settings.AppendOptOutNote
            && !OptOutPhrases.Any(p => plainBody.Contains(p, StringComparison.Ordinal)))
        {
            blocks.Add(OptOutNote);
        }

        // When there is nothing to add, the body is returned unchanged and untrimmed.
        if (blocks.Count == 0) return body;

        if (!isHtml)
        {
            return body.TrimEnd() + "\n\n" + string.Join("\n\n", blocks) + "\n";
        }

        // </body> の直前、なければ末尾に付加する
        var htmlBlocks = string.Concat(blocks.Select(
            p => "<p>" + WebUtility.HtmlEncode(p).Replace("\n", "<br>") + "</p>"));
        // The last </body> tag, in any letter case, is the insertion point; without one the blocks
        // go at the very end.
        var bodyEnd = body.LastIndexOf("</body>", StringComparison.OrdinalIgnoreCase);
        return bodyEnd >= 0
            ? body.Insert(bodyEnd, htmlBlocks)
            : body + htmlBlocks;
    }

    private static string Normalize(string text) =>
        Regex.Replace(WebUtility.HtmlDecode(text), @"\s+", string.Empty);

    private static string StripHtml(string html) =>
        Regex.Replace(html, "<[^>]*>", " ");

    private static readonly string[] OptOutPhrases =
    {
        "配信停止", "配信不要", "配信解除", "ご案内が不要",
        "ご案内がご不要", "受信を希望されない", "配信を希望されない",
    };
}
