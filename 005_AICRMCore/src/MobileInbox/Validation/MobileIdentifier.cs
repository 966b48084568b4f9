/*
 * Checks and makes the identifiers of the mobile inbox (device, capture, batch and PC ids). They
 * are canonical UUID version 7 strings: lowercase hex in the 8-4-4-4-12 form, version nibble 7 and
 * the RFC 4122 variant. Uppercase forms are refused, since ids are compared ordinally.
 */
namespace AI_CRM.Core.MobileInbox.Validation;

/// <summary>受信箱で使う識別子（小文字の UUIDv7）の検査と生成。</summary>
public static class MobileIdentifier
{
    /// <summary>小文字の正規形の UUIDv7 なら true。null・大文字・他の版は false。</summary>
    public static bool IsValidUuidV7(string? value)
    {
        if (value is null || value.Length != 36)
        {
            return false;
        }

        for (var i = 0; i < value.Length; i++)
        {
            var c = value[i];
            if (i is 8 or 13 or 18 or 23)
            {
                if (c != '-') return false;
            }
            else if (!(c is >= '0' and <= '9' or >= 'a' and <= 'f'))
            {
                return false;
            }
        }

        // Position 14 holds the version nibble and position 19 the variant bits (10xx).
        return value[14] == '7' && value[19] is '8' or '9' or 'a' or 'b';
    }

    /// <summary>新しい UUIDv7 を小文字の正規形で返す。</summary>
    public static string NewUuidV7() => Guid.CreateVersion7().ToString("D");
}
