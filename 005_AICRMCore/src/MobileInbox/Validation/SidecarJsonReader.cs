/*
 * The one gate every inbox JSON file (sidecar, status, handshake) passes before it is parsed. It
 * refuses oversized input, invalid UTF-8 and nesting deeper than MaxJsonDepth, and reports any
 * syntax error, including a file cut short while it is still syncing, as JsonMalformed. A leading
 * UTF-8 byte order mark is skipped, so a file saved by an editor that adds one still reads. The
 * root must be an object, because every caller reads properties from it.
 */
using System.Text.Json;
using System.Text.Unicode;

namespace AI_CRM.Core.MobileInbox.Validation;

/// <summary>JSON の読み取り結果。成功なら文書（呼び出し側が破棄する）、失敗なら理由。</summary>
public abstract record JsonReadOutcome
{
    private JsonReadOutcome()
    {
    }

    /// <summary>読み取れた。ルートはオブジェクト。</summary>
    public sealed record Success(JsonDocument Document) : JsonReadOutcome;

    /// <summary>読み取れなかった。<see cref="RejectReason.JsonMalformed"/> は書きかけの可能性がある。</summary>
    public sealed record Rejected(RejectReason Reason) : JsonReadOutcome;
}

/// <summary>受信箱の JSON を上限付きで読む。</summary>
public static class SidecarJsonReader
{
    private static readonly byte[] Utf8Bom = { 0xEF, 0xBB, 0xBF };

    public static JsonReadOutcome Read(ReadOnlySpan<byte> utf8Json)
    {
        if (utf8Json.Length > MobileInboxLimits.MaxSidecarJsonBytes)
        {
            return new JsonReadOutcome.Rejected(RejectReason.JsonTooLarge);
        }

        if (utf8Json.StartsWith(Utf8Bom))
        {
            utf8Json = utf8Json[Utf8Bom.Length..];
        }

        if (!Utf8.IsValid(utf8Json))
        {
            return new JsonReadOutcome.Rejected(RejectReason.JsonEncodingInvalid);
        }

        // One forward pass measures the nesting, so depth is told apart from a syntax error.
        try
        {
            var reader = new Utf8JsonReader(utf8Json);
            while (reader.Read())
            {
                if (reader.TokenType is JsonTokenType.StartObject or JsonTokenType.StartArray
                    && reader.CurrentDepth >= MobileInboxLimits.MaxJsonDepth)
                {
                    return new JsonReadOutcome.Rejected(RejectReason.JsonTooDeep);
                }
            }

            var document = JsonDocument.Parse(utf8Json.ToArray());
            if (document.RootElement.ValueKind != JsonValueKind.Object)
            {
                document.Dispose();
                return new JsonReadOutcome.Rejected(RejectReason.JsonMalformed);
            }

            return new JsonReadOutcome.Success(document);
        }
        catch (JsonException)
        {
            return new JsonReadOutcome.Rejected(RejectReason.JsonMalformed);
        }
    }
}
