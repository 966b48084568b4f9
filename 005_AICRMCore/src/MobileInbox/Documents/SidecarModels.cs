/*
 * Defines immutable records that System.Text.Json maps to and from the sidecar JSON, one record
 * per section. Each positional parameter puts JsonPropertyName on its generated property, so the
 * wire key comes from the attribute string and renaming a C# member leaves the JSON unchanged. The
 * records share no state and need no call order.
 */
using System.Text.Json.Serialization;

namespace AI_CRM.Core.MobileInbox.Documents;

/// <summary>
/// AppBuild is int?, so an absent or null "appBuild" key deserializes as null rather than zero.
/// </summary>
public sealed record SidecarDevice(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("platform")] string Platform,
    [property: JsonPropertyName("osVersion")] string OsVersion,
    [property: JsonPropertyName("appVersion")] string AppVersion,
    [property: JsonPropertyName("appBuild")] int? AppBuild);

/// <summary>
/// Location defaults to null, so code can build a batch from just id and name.
/// </summary>
public sealed record SidecarBatch(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("location")] string? Location = null);

/// <summary>
/// Every flag and score is nullable, which tells "not reported" apart from false or 0.0.
/// </summary>
public sealed record SidecarCapture(
    [property: JsonPropertyName("autoDetected")] bool? AutoDetected,
    [property: JsonPropertyName("warpApplied")] bool? WarpApplied,
    [property: JsonPropertyName("confidence")] double? Confidence,
    [property: JsonPropertyName("blurScore")] double? BlurScore,
    [property: JsonPropertyName("flashUsed")] bool? FlashUsed,
    [property: JsonPropertyName("exifStripped")] bool? ExifStripped);

public sealed record SidecarLocalOcr(
    [property: JsonPropertyName("engine")] string Engine,
    [property: JsonPropertyName("engineVersion")] string EngineVersion,
    [property: JsonPropertyName("lang")] string Lang,
    [property: JsonPropertyName("frontText")] string FrontText,
    [property: JsonPropertyName("backText")] string? BackText);

/// <summary>
/// MeetingDate is kept as a raw string and is not parsed into a date type.
/// </summary>
public sealed record SidecarHints(
    [property: JsonPropertyName("meetingDate")] string? MeetingDate,
    [property: JsonPropertyName("note")] string? Note,
    [property: JsonPropertyName("tags")] IReadOnlyList<string> Tags,
    [property: JsonPropertyName("perCardNote")] string? PerCardNote,
    [property: JsonPropertyName("perCardMarks")] IReadOnlyList<string> PerCardMarks);

/// <summary>
/// The "bytes" key maps to DeclaredBytes, and "width" and "height" map to DeclaredWidth and
/// DeclaredHeight, so the JSON names differ from the C# names.
/// </summary>
public sealed record SidecarSide(
    [property: JsonPropertyName("side")] SidecarSideKind Side,
    [property: JsonPropertyName("sequence")] int Sequence,
    [property: JsonPropertyName("fileName")] string FileName,
    [property: JsonPropertyName("sha256")] string Sha256,
    [property: JsonPropertyName("bytes")] long DeclaredBytes,
    [property: JsonPropertyName("mediaType")] string MediaType,
    [property: JsonPropertyName("width")] int? DeclaredWidth,
    [property: JsonPropertyName("height")] int? DeclaredHeight,
    [property: JsonPropertyName("orientation")] int? Orientation);
