/*
 * Orders the pairing stages by implicit numbering: Waiting (0), then PcResponded (1), then Bound
 * (2).
 */
namespace AI_CRM.Core.MobileInbox.Documents
{
    // Absolute path, deviceUuid, append token, and PC token confirmation are
    // mandatory for PC_RESPONDED and BOUND.
    public enum HandshakeState
    {
        Waiting = 0,
        PcResponded,
        Bound,
    }
}
