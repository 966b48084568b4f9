/*
 * Holds social accounts extracted from SNS cards or OCR. Six platforms get their own nullable
 * properties, and all other platforms land in Others as text. Others goes through a converter that
 * accepts either strings or objects from the LLM and flattens both into strings. Additional keeps
 * typed candidates in memory only and is never written to or read from JSON.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using AI_CRM.Core.Domain.Enums;

namespace AI_CRM.Core.Domain.Results;

/// <summary>
/// SNS名刺 / SNS-OCR 抽出結果。
/// LINE / Facebook / Instagram / YouTube / X / LinkedIn は専用プロパティに保持し、
/// それ以外 (Threads / TikTok / Note など) は Others に文字列として保持する。
/// </summary>
public class SnsExtractResult
{
    /// <summary>LINE。</summary>
    public string? Line { set; get; }

    /// <summary>Facebook URL。</summary>
    public string? Facebook { set; get; }

    /// <summary>Instagram URL。</summary>
    public string? Instagram { set; get; }

    /// <summary>YouTube URL。</summary>
    public string? YouTube { set; get; }

    /// <summary>X (旧 Twitter) URL。</summary>
    public string? Twitter { set; get; }

    /// <summary>LinkedIn URL。</summary>
    public string? LinkedIn { set; get; }

    /// <summary>
    /// その他 SNS（Threads / TikTok / Note / Pinterest など）。
    /// LLM の JSON 原文（"platform: handle"）を保持する。
    /// </summary>
    [JsonConverter(typeof(FlexibleStringListConverter))]
    public List<string> Others { set; get; } = new();

    /// <summary>
    /// 構造化された SNS アカウント候補（プラットフォーム種別つき）。JSON には含めない。
    /// </summary>
    [JsonIgnore]
    public List<SnsAccountCandidate> Additional { set; get; } = new();
}

/// <summary>
/// <c>others</c> の配列要素を文字列へ正規化するコンバーター。
/// プロンプトは常に文字列配列を要求するが、LLM が <c>{"platform":"TikTok","value":"@foo"}</c> や
/// <c>{"platform":"TikTok","url":"https://..."}</c> のようにオブジェクトで返すことがあるため、
/// これらも受け取り文字列化して解析失敗を防ぐ。
/// </summary>
internal sealed class FlexibleStringListConverter : JsonConverter<List<string>>
{
    /// <summary>
    /// Builds the list by walking the array token by token. Strings are kept as they are, objects
    /// are flattened into text, and nulls, numbers and booleans add nothing.
    /// </summary>
    public override List<string> Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        var result = new List<string>();
        // Any value other than an array, such as a single string, stops deserialisation with a
        // JsonException.
        if (reader.TokenType != JsonTokenType.StartArray)
            throw new JsonException($"Expected StartArray, got {reader.TokenType}");

        while (reader.Read() && reader.TokenType != JsonTokenType.EndArray)
        {
            switch (reader.TokenType)
            {
                case JsonTokenType.String:
                    var str = reader.GetString();
                    // Empty strings are dropped along with nulls, so the list holds only non-empty
                    // entries.
                    if (!string.IsNullOrEmpty(str)) result.Add(str);
                    break;
                case JsonTokenType.StartObject:
                    // ParseValue moves the reader to the object's closing brace, so the next Read
                    // continues with the next array element. The using block disposes the parsed
                    // document.
                    using (var doc = JsonDocument.ParseValue(ref reader))
                    {
                        var root = doc.RootElement;
                        // A missing key leaves the element's ValueKind as Undefined, and the
                        // string-kind checks below turn that, or a non-string value, into null.
                        root.TryGetProperty("platform", out var platformProp);
                        root.TryGetProperty("value", out var valueProp);
                        root.TryGetProperty("url", out var urlProp);

                        var platform = platformProp.ValueKind == JsonValueKind.String ? platformProp.GetString() : null;
                        var value    = valueProp.ValueKind    == JsonValueKind.String ? valueProp.GetString()    : null;
                        var url      = urlProp.ValueKind      == JsonValueKind.String ? urlProp.GetString()      : null;
                        var body     = url ?? value;

                        // An object with only a platform yields just the platform name, an object
                        // with only a body yields just the body, and an object with neither adds
                        // nothing.
                        if (!string.IsNullOrEmpty(body))
                            result.Add(string.IsNullOrEmpty(platform) ? body : $"{platform}: {body}");
                        else if (!string.IsNullOrEmpty(platform))
                            result.Add(platform);
                    }
                    break;
                case JsonTokenType.Null:
                    break;
            }
        }
        return result;
    }

    /// <summary>
    /// Writes the strings back as a plain array, so objects read earlier come out in their
    /// flattened "platform: body" form.
    /// </summary>
    public override void Write(Utf8JsonWriter writer, List<string> value, JsonSerializerOptions options)
    {
        writer.WriteStartArray();
        foreach (var s in value)
            writer.WriteStringValue(s);
        writer.WriteEndArray();
    }
}
