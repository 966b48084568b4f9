/*
 * Names why a capture stays not-yet-verified for this cycle. The earlier values concern the inbox
 * files themselves, and the last two concern the PC's workspace copy.
 */
namespace AI_CRM.Core.MobileInbox.Verification
{
    public enum NotYetReason
    {
        /// <summary>
        /// This is the zero value, so a default NotYetReason reads as SidecarUnreadable; code that
        /// reports a reason must set it explicitly and not rely on default initialization.
        /// </summary>
        SidecarUnreadable = 0,
        ImageFileMissing,
        PlaceholderNotHydrated,
        SizeMismatch,
        HashMismatch,
        // Without a demonstrated read boundary, only the literally first cycle after an
        // upload may report this; with the boundary demonstrated, no
        // production caller derives this value anymore. Retained for
        // the transition contract and negative tests.
        AwaitingSizeStability,
        SizeChanged,
        // The PC work-copy step failed in a way that won't
        // necessarily resolve on its own (unlike every other reason here
        // — those are all transient "the file isn't there/done-being-
        // written yet" states). DISCONNECTED does not surface this
        // directly — it maps to the pre-existing SweepReport.DISCONNECTED
        // reason rather than a NotYetVerified code, so NarrowWirePhrase
        // never sees this value; it is here only so the reason is still
        // observation-only and named in one place.
        WorkspaceCopyFailed,
        // A copy had somehow differed from the inbox even though it looked
        // right while being made — retry fresh next
        // cycle rather than trust NotYetVerified's normal "just wait"
        // meaning, since the copy itself may be the problem.
        CopyVerificationFailed,
    }
}
