/*
 * Holds the values read from a capture's status file (status/<captureId>.json). The internal constructor means instances come
 * only from inside this assembly. An unrecognised status keeps its text in RawStatus while Status
 * is null. Unknown property names are listed, and RawRoot can carry the whole root element.
 */
using System.Text.Json;

namespace AI_CRM.Core.MobileInbox.Documents;

/// <summary>
/// `status/<captureId>.json` とその直下の未知プロパティを含む妥当な JSON 値。
/// </summary>
public sealed record CaptureStatusDocument
{
    internal CaptureStatusDocument(
        int schemaVersion,
        string captureId,
        string rawStatus,
        MobileCaptureStatus? status,
        long revision,
        string updatedBy,
        IReadOnlyList<string> unknownPropertyNames)
    {
        SchemaVersion = schemaVersion;
        CaptureId = captureId;
        RawStatus = rawStatus;
        Status = status;
        Revision = revision;
        UpdatedBy = updatedBy;
        // Only the names are kept here; their values can be reached through RawRoot when it is
        // set.
        UnknownPropertyNames = unknownPropertyNames;
    }

    public int SchemaVersion { get; }

    public string CaptureId { get; }

    /// <summary>
    /// Kept even when Status is null, so an unrecognised status value is not lost.
    /// </summary>
    public string RawStatus { get; }

    /// <summary>既知の状態への対応。未知値は null。</summary>
    public MobileCaptureStatus? Status { get; }

    public long Revision { get; }

    public string UpdatedBy { get; }

    /// <summary>未知プロパティ名。</summary>
    public IReadOnlyList<string> UnknownPropertyNames { get; }

    /// <summary>読み取った JSON のルート要素。</summary>
    internal JsonElement? RawRoot { get; init; }
}
