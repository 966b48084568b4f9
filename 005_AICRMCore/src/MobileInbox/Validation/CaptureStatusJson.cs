/*
 * Reads and writes the per-capture status JSON. Read treats malformed JSON as a half-written file,
 * checks the required schemaVersion, captureId and revision, and records the unknown top-level
 * keys together with a detached copy of the root. Compose writes the known keys in a fixed order
 * and then replays those unknown keys from the previous document, so passing Read's result to
 * Compose keeps them.
 */
using System.Buffers;
using System.Globalization;
using System.Text.Json;
using AI_CRM.Core.MobileInbox.Documents;

namespace AI_CRM.Core.MobileInbox.Validation;

/// <summary>
/// 配送用ストレージ上の<c>&lt;captureId&gt;.json</c>（status フォルダ内）。
///
/// <para>
/// PC が書き直すときは、前の版にあった未知キーを保ったまま書き戻す。
/// </para>
/// </summary>
public static class CaptureStatusJson
{
    /// <summary>このビルドが知っている書式の版。</summary>
    public const int SupportedSchemaVersion = 1;

    /// <summary>PC が書いたことを示す書き手の印。</summary>
    public const string UpdatedByPc = "pc";

    /// <summary>
    /// Every key Compose writes is listed here, so a replayed unknown key can never duplicate one
    /// of them.
    /// </summary>
    private static readonly HashSet<string> KnownProperties = new(StringComparer.Ordinal)
    {
        "schemaVersion", "captureId", "status", "revision", "updatedAt", "updatedBy",
        "pc", "customerCount", "retryable", "retryAfter", "message",
    };

    /// <summary>
    /// status file の中身を読む。JSON として壊れている中身は書きかけとみなす。
    /// </summary>
    public static CaptureStatusOutcome Read(ReadOnlySpan<byte> utf8Json)
    {
        JsonReadOutcome outcome = SidecarJsonReader.Read(utf8Json);
        // Every reject reason other than JsonMalformed is passed through unchanged.
        if (outcome is JsonReadOutcome.Rejected rejected)
        {
            // JSON として壊れた中身は「書きかけかもしれない」側。
            return rejected.Reason == RejectReason.JsonMalformed
                ? new CaptureStatusOutcome.Incomplete()
                : new CaptureStatusOutcome.Rejected(rejected.Reason);
        }

        using JsonDocument document = ((JsonReadOutcome.Success)outcome).Document;
        JsonElement root = document.RootElement;

        // schemaVersion must be a JSON number that fits in Int32, so a string "1" or 3000000000
        // counts as missing; its value is not compared with SupportedSchemaVersion here.
        if (!TryGetInt32(root, "schemaVersion", out int schemaVersion))
        {
            return new CaptureStatusOutcome.Rejected(RejectReason.RequiredFieldMissing);
        }
        if (!root.TryGetProperty("captureId", out JsonElement idElement) || idElement.ValueKind != JsonValueKind.String)
        {
            return new CaptureStatusOutcome.Rejected(RejectReason.RequiredFieldMissing);
        }
        string? captureId = idElement.GetString();
        if (!MobileIdentifier.IsValidUuidV7(captureId))
        {
            return new CaptureStatusOutcome.Rejected(RejectReason.IdentifierInvalid);
        }
        // A negative revision is reported as a missing field.
        if (!TryGetInt64(root, "revision", out long revision) || revision < 0)
        {
            return new CaptureStatusOutcome.Rejected(RejectReason.RequiredFieldMissing);
        }

        string? statusWire = root.TryGetProperty("status", out JsonElement statusElement)
                              && statusElement.ValueKind == JsonValueKind.String ? statusElement.GetString() : null;
        // status is optional: an absent or non-string value gives null, and an unrecognised string
        // keeps its wire text while the parsed value is null.
        MobileCaptureStatus? parsed = MobileCaptureStatusWire.TryParse(statusWire, out MobileCaptureStatus st) ? st : null;

        string? updatedBy = root.TryGetProperty("updatedBy", out JsonElement byElement) && byElement.ValueKind == JsonValueKind.String
            ? byElement.GetString() : null;

        // Unknown names are collected in document order, which is the order Compose writes them
        // back in.
        List<string> unknown = new();
        foreach (JsonProperty property in root.EnumerateObject())
        {
            if (!KnownProperties.Contains(property.Name))
            {
                unknown.Add(property.Name);
            }
        }

        CaptureStatusDocument statusDocument = new(schemaVersion, captureId!, statusWire, parsed, revision, updatedBy, unknown)
        {
            RawRoot = unknown.Count > 0 ? root.Clone() : null,
        };
        return new CaptureStatusOutcome.Success(statusDocument);
    }

    /// <summary>
    /// PC が書く正しい形。前の版からの<b>未知キーは保つ</b>。
    /// <c>message</c> はここで<b>丸める</b>。
    /// </summary>
    public static byte[] Compose(CaptureStatusUpdate update, CaptureStatusDocument? previous)
    {
        ArgumentNullException.ThrowIfNull(update);
        ArrayBufferWriter<byte> buffer = new(1024);
        using (Utf8JsonWriter writer = new(buffer, new JsonWriterOptions { Indented = false }))
        {
            writer.WriteStartObject();
            // The written version is always SupportedSchemaVersion, whatever the previous file
            // declared.
            writer.WriteNumber("schemaVersion", SupportedSchemaVersion);
            writer.WriteString("captureId", update.CaptureId);
            writer.WriteString("status", MobileCaptureStatusWire.ToWire(update.Status));
            writer.WriteNumber("revision", update.Revision);
            writer.WriteString("updatedAt", FormatUtc(update.UpdatedAtUtc));
            writer.WriteString("updatedBy", UpdatedByPc);
            writer.WriteStartObject(UpdatedByPc);
            writer.WriteString("uuid", update.PcUuid);
            writer.WriteString("name", Truncate(update.PcName, 200));
            writer.WriteEndObject();
            if (update.CustomerCount is { } count)
            {
                writer.WriteNumber("customerCount", count);
            }
            else
            {
                writer.WriteNull("customerCount");
            }
            writer.WriteBoolean("retryable", update.Retryable);
            if (update.RetryAfter is { } retryAfter)
            {
                // retryAfter keeps its own offset and drops fractional seconds, so an offset of
                // +09:00 ends in "+09:00", while updatedAt is converted to UTC with milliseconds
                // and a Z.
                writer.WriteString("retryAfter", retryAfter.ToString("yyyy-MM-ddTHH:mm:sszzz", CultureInfo.InvariantCulture));
            }
            else
            {
                writer.WriteNull("retryAfter");
            }
            // A null or empty message becomes JSON null, and anything longer than 2000 characters
            // is cut.
            if (string.IsNullOrEmpty(update.Message))
            {
                writer.WriteNull("message");
            }
            else
            {
                writer.WriteString("message", Truncate(update.Message, 2000));
            }

            WriteUnknownProperties(writer, previous);

            writer.WriteEndObject();
        }

        // The bytes are read only after the writer is disposed, because disposal flushes its
        // buffered output into the ArrayBufferWriter.
        return buffer.WrittenSpan.ToArray();
    }

    private static void WriteUnknownProperties(Utf8JsonWriter writer, CaptureStatusDocument? previous)
    {
        // 未知キーは root の残像から取り出して保つだけ。値を読んで別のことを決めない。
        // Nothing is added when there is no previous document or no captured root, which is the
        // case whenever Read found no unknown keys.
        if (previous?.RawRoot is not { } root)
        {
            return;
        }

        foreach (string name in previous!.UnknownPropertyNames)
        {
            // Each value is copied verbatim, nested objects included, and a name that is absent
            // from the root is skipped.
            if (root.TryGetProperty(name, out JsonElement value))
            {
                writer.WritePropertyName(name);
                value.WriteTo(writer);
            }
        }
    }

    private static string FormatUtc(DateTimeOffset value)
        => value.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture);

    private static string? Truncate(string? value, int max)
    {
        // Null and empty both become an empty string, so a missing PC name is written as "" rather
        // than null.
        if (string.IsNullOrEmpty(value))
        {
            return string.Empty;
        }
        // Length counts UTF-16 characters, so a 250-character name keeps its first 200.
        return value.Length <= max ? value : value[..max];
    }

    private static bool TryGetInt32(JsonElement root, string name, out int value)
    {
        value = 0;
        // ValueKind is checked first because TryGetInt32 throws on non-number elements; for 2.5 it
        // returns false and leaves value at 0.
        return root.TryGetProperty(name, out JsonElement element)
               && element.ValueKind == JsonValueKind.Number
               && element.TryGetInt32(out value);
    }

    private static bool TryGetInt64(JsonElement root, string name, out long value)
    {
        value = 0;
        return root.TryGetProperty(name, out JsonElement element)
               && element.ValueKind == JsonValueKind.Number
               && element.TryGetInt64(out value);
    }
}
