namespace AI_CRM.Core.Interfaces.MobileInbox;

/// <summary>接続を待っている端末の handshake に、この PC の応答を書く。</summary>
public interface IMobileHandshakeService
{
    Task<HandshakeSweepOutcome> RespondToWaitingDevicesAsync(CancellationToken ct);
}
