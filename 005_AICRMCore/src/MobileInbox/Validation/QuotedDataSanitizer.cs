/*
 * Cleans free text typed on the phone (notes, tags, batch names) before the PC stores it. Line
 * feeds are kept and carriage returns dropped; every other control character and every invisible
 * format character (zero-width and bidirectional controls) is removed. The result is cut to the
 * given length without splitting a surrogate pair. Null becomes the empty string.
 */
using System.Globalization;
using System.Text;

namespace AI_CRM.Core.MobileInbox.Validation;

/// <summary>端末から来た自由記述を、保存してよい引用データに整える。</summary>
public static class QuotedDataSanitizer
{
    public static string ToQuotedData(string? value, int maxLength)
    {
        if (string.IsNullOrEmpty(value) || maxLength <= 0)
        {
            return string.Empty;
        }

        var builder = new StringBuilder(Math.Min(value.Length, maxLength));
        foreach (var c in value)
        {
            if (c != '\n' && (char.IsControl(c) || CharUnicodeInfo.GetUnicodeCategory(c) == UnicodeCategory.Format))
            {
                continue;
            }
            if (builder.Length == maxLength)
            {
                break;
            }
            builder.Append(c);
        }

        // A high surrogate left at the end would be half a character.
        if (builder.Length > 0 && char.IsHighSurrogate(builder[^1]))
        {
            builder.Length--;
        }

        return builder.ToString();
    }
}
