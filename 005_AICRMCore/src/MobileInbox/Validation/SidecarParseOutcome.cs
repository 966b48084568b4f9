/*
 * Models a sidecar parse result as a closed choice: Accepted carries the parsed document,
 * Unsupported carries the schema version, and Rejected carries a reason.
 */
using AI_CRM.Core.MobileInbox.Documents;

namespace AI_CRM.Core.MobileInbox.Validation;

/// <summary>
/// Canonical sidecar schema v4 validation outcome.
/// </summary>
public abstract record SidecarParseOutcome
{
    /// <summary>
    /// Only the nested records can call this private constructor, so they are the only possible
    /// subtypes, and a switch over the three cases covers every outcome.
    /// </summary>
    private SidecarParseOutcome()
    {
    }

    /// <summary>
    /// Accepted sidecar document.
    /// </summary>
    public sealed record Accepted(SidecarDocument Document) : SidecarParseOutcome;

    /// <summary>
    /// Recognized but unsupported schema version.
    /// </summary>
    public sealed record Unsupported(int SchemaVersion) : SidecarParseOutcome;

    /// <summary>
    /// Rejected schema-v4 wire input.
    /// </summary>
    public sealed record Rejected(RejectReason Reason) : SidecarParseOutcome;
}
