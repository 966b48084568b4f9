/*
 * Turns a signed payload and its signature into a human-typable key and back. Encode prefixes the
 * payload with its two-byte length, appends the signature, Base32-encodes the whole and groups it
 * in blocks of five. TryDecode reverses those steps after stripping every character outside the
 * alphabet. The length prefix is the only thing that lets TryDecode split payload from signature,
 * so both directions must keep the same layout.
 */
namespace AI_CRM.Core.Services;

/// <summary>
/// ライセンスキーのコード化（Base32、ハイフン区切り）。
/// 形式: base32(ビッグエンディアン2バイト長 ++ ペイロードJSON ++ 署名) を5文字ごとに "-" 区切り。
/// 視認性のため大文字英字と数字 2〜7 のみ使用（RFC 4648 Base32 アルファベット）。
/// </summary>
public static class LicenseKeyCodec
{
    private const string Alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";

    public static string Encode(byte[] payload, byte[] signature)
    {
        // The length is stored in two big-endian bytes, so 65535 is the largest payload that fits;
        // a 300-byte payload is written as 0x01, 0x2C.
        if (payload.Length > 0xFFFF) throw new ArgumentException("ペイロードが大きすぎます", nameof(payload));
        var body = new byte[2 + payload.Length + signature.Length];
        body[0] = (byte)(payload.Length >> 8);
        body[1] = (byte)(payload.Length & 0xFF);
        Buffer.BlockCopy(payload, 0, body, 2, payload.Length);
        Buffer.BlockCopy(signature, 0, body, 2 + payload.Length, signature.Length);
        return Group(Base32Encode(body));
    }

    public static bool TryDecode(string key, out byte[] payload, out byte[] signature)
    {
        payload = Array.Empty<byte>();
        signature = Array.Empty<byte>();
        var clean = Clean(key);
        if (clean.Length == 0) return false;
        if (!Base32Decode(clean, out var body)) return false;
        // A body shorter than the prefix, or one whose declared length exceeds the bytes present,
        // is rejected. Whatever follows the payload becomes the signature, which may be empty
        // here; the signature check then refuses it.
        if (body.Length < 2) return false;
        int len = (body[0] << 8) | body[1];
        if (body.Length < 2 + len) return false;
        payload = new byte[len];
        Buffer.BlockCopy(body, 2, payload, 0, len);
        int sigLen = body.Length - 2 - len;
        signature = new byte[sigLen];
        Buffer.BlockCopy(body, 2 + len, signature, 0, sigLen);
        return true;
    }

    // ---- 内部 ----

    private static string Clean(string key)
    {
        var sb = new System.Text.StringBuilder(key.Length);
        foreach (var ch in key.ToUpperInvariant())
        {
            // Hyphens, spaces and every character outside the alphabet, including the digits 0, 1,
            // 8 and 9, are silently dropped. Lowercase input and regrouped keys therefore decode
            // the same.
            if (Alphabet.IndexOf(ch) >= 0) sb.Append(ch);
        }
        return sb.ToString();
    }

    private static string Group(string s)
    {
        var sb = new System.Text.StringBuilder(s.Length + s.Length / 5);
        for (int i = 0; i < s.Length; i++)
        {
            // A hyphen goes before every fifth character, so twelve characters come out as
            // AAAAA-BBBBB-CC.
            if (i > 0 && i % 5 == 0) sb.Append('-');
            sb.Append(s[i]);
        }
        return sb.ToString();
    }

    private static string Base32Encode(byte[] data)
    {
        var sb = new System.Text.StringBuilder((data.Length + 4) / 5 * 8);
        int buffer = 0, bits = 0;
        foreach (var b in data)
        {
            buffer = (buffer << 8) | b;
            bits += 8;
            while (bits >= 5)
            {
                bits -= 5;
                sb.Append(Alphabet[(buffer >> bits) & 0x1F]);
            }
        }
        // Leftover bits are left-aligned into a final character with no '=' padding. For the
        // single byte 0xFF, the top five bits give '7', then the remaining 111 is shifted to
        // 11100, which is '4', so the output is "74".
        if (bits > 0) sb.Append(Alphabet[(buffer << (5 - bits)) & 0x1F]);
        return sb.ToString();
    }

    private static bool Base32Decode(string s, out byte[] result)
    {
        result = Array.Empty<byte>();
        var output = new System.Collections.Generic.List<byte>(s.Length * 5 / 8);
        int buffer = 0, bits = 0;
        foreach (var ch in s)
        {
            int v = Alphabet.IndexOf(ch);
            if (v < 0) return false;
            buffer = (buffer << 5) | v;
            bits += 5;
            // Each byte is emitted as soon as eight bits are buffered, and leftover bits at the
            // end are ignored. Decoding "74" buffers 31 and then 28, emits 0xFF, and discards the
            // final two zero bits.
            if (bits >= 8)
            {
                bits -= 8;
                output.Add((byte)((buffer >> bits) & 0xFF));
            }
        }
        result = output.ToArray();
        return true;
    }
}
