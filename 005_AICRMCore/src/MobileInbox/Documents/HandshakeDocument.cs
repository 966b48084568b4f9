/*
 * Holds a parsed pairing handshake between a phone and a PC. It keeps the state both as raw text
 * and as an optional parsed enum, plus the revision and the PC identities involved.
 */
using System.Text.Json;

namespace AI_CRM.Core.MobileInbox.Documents;

public sealed record HandshakeDocument
{
    /// <summary>
    /// The constructor is internal, so only this assembly builds these documents, and every value
    /// stays fixed afterwards.
    /// </summary>
    internal HandshakeDocument(
        string deviceUuid,
        string deviceName,
        string createdAt,
        string rawState,
        HandshakeState? state,
        long revision,
        string pcUuid,
        string pcName,
        string cloudAccountHint,
        string boundPcUuid,
        IReadOnlyList<string> unknownPropertyNames)
    {
        DeviceUuid = deviceUuid;
        DeviceName = deviceName;
        CreatedAt = createdAt;
        RawState = rawState;
        // State is nullable while RawState is not, so RawState is the only state value always
        // present.
        State = state;
        Revision = revision;
        PcUuid = pcUuid;
        PcName = pcName;
        CloudAccountHint = cloudAccountHint;
        BoundPcUuid = boundPcUuid;
        UnknownPropertyNames = unknownPropertyNames;
    }

    public string DeviceUuid { get; }
    public string DeviceName { get; }
    public string CreatedAt { get; }
    public string RawState { get; }
    public HandshakeState? State { get; }
    public long Revision { get; }
    public string PcUuid { get; }
    public string PcName { get; }
    public string CloudAccountHint { get; }
    public string BoundPcUuid { get; }
    public IReadOnlyList<string> UnknownPropertyNames { get; }

    /// <summary>
    /// RawRoot is internal and init-only, so it can be set only inside this assembly through an
    /// object initializer; it stays null unless one sets it.
    /// </summary>
    internal JsonElement? RawRoot { get; init; }
}
