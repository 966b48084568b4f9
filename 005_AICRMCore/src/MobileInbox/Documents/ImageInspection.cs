/*
 * Records the outcome of checking a captured image: either accepted with its pixel size or
 * rejected with a reason, built only through the two factories.
 */
using AI_CRM.Core.MobileInbox.Validation;

namespace AI_CRM.Core.MobileInbox.Documents;

public sealed record ImageInspection
{
    private ImageInspection(bool isAccepted, RejectReason? reason, int width, int height)
    {
        IsAccepted = isAccepted;
        Reason = reason;
        Width = width;
        Height = height;
    }

    public bool IsAccepted { get; }
    public RejectReason? Reason { get; }
    public int Width { get; }
    public int Height { get; }

    internal static ImageInspection Accepted(int width, int height) => new(true, null, width, height);
    /// <summary>
    /// Rejected results always carry zero width and height, so the dimensions mean nothing unless
    /// IsAccepted is true.
    /// </summary>
    internal static ImageInspection Rejected(RejectReason reason) => new(false, reason, 0, 0);
}
