/*
 * Holds the metadata that travels with a capture: schema version, capture id and time, device, the
 * captured sides, and optional batch, capture, OCR and hints sections. The members below derive
 * the front, the back and whether the capture is double-sided from the Sides list.
 */
namespace AI_CRM.Core.MobileInbox.Documents;

public sealed record SidecarDocument
{
    internal SidecarDocument(
        int schemaVersion,
        string captureId,
        DateTimeOffset capturedAt,
        string? capturedTimeZone,
        SidecarDevice device,
        IReadOnlyList<SidecarSide> sides,
        SidecarBatch? batch,
        SidecarCapture? capture,
        SidecarLocalOcr? localOcr,
        SidecarHints? hints)
    {
        SchemaVersion = schemaVersion;
        CaptureId = captureId;
        CapturedAt = capturedAt;
        CapturedTimeZone = capturedTimeZone;
        Device = device;
        Sides = sides;
        Batch = batch;
        Capture = capture;
        LocalOcr = localOcr;
        Hints = hints;
    }

    public int SchemaVersion { get; }
    public string CaptureId { get; }
    public DateTimeOffset CapturedAt { get; }
    public string? CapturedTimeZone { get; }
    public SidecarDevice Device { get; }
    public IReadOnlyList<SidecarSide> Sides { get; }
    public SidecarBatch? Batch { get; }
    public SidecarCapture? Capture { get; }
    public SidecarLocalOcr? LocalOcr { get; }
    public SidecarHints? Hints { get; }

    /// <summary>
    /// First throws InvalidOperationException when Sides has no Front entry; if there are several,
    /// the earliest one wins.
    /// </summary>
    public SidecarSide Front => Sides.First(s => s.Side == SidecarSideKind.Front);
    /// <summary>
    /// Returns null when no Back side is present.
    /// </summary>
    public SidecarSide? Back => Sides.FirstOrDefault(s => s.Side == SidecarSideKind.Back);
    /// <summary>
    /// Counts entries, not kinds: two Front entries would still count as double-sided while Back
    /// stays null.
    /// </summary>
    public bool IsDoubleSided => Sides.Count == 2;
}
