/*
 * Models each verification outcome as a nested sealed record deriving from one abstract base, so
 * callers tell outcomes apart by their concrete type.
 */
using System.Collections.Generic;
using AI_CRM.Core.MobileInbox.Documents;
using AI_CRM.Core.MobileInbox.Validation;

namespace AI_CRM.Core.MobileInbox.Verification;

public abstract record CaptureVerification
{
    /// <summary>
    /// Private, so only the nested records can derive from the base, which keeps the set of
    /// outcomes closed.
    /// </summary>
    private CaptureVerification()
    {
    }

    public sealed record Complete(
        SidecarDocument Document,
        IReadOnlyList<VerifiedFile> Files) : CaptureVerification;

    public sealed record NotYet(
        NotYetReason Reason,
        string? ObservationToPersist = null) : CaptureVerification;

    public sealed record Rejected(
        RejectReason Reason,
        IReadOnlyList<string>? DeclaredFileNames = null) : CaptureVerification;

    public sealed record Unsupported(int SchemaVersion) : CaptureVerification;
}
