/*
 * Answers phones that are waiting to be connected. For every device folder whose handshake reads
 * state "waiting", the PC writes its answer (pc_responded with this PC's UUID and name, and the
 * inbox folder as the hint of which cloud folder it reads) into the same file. Handshakes in any
 * other state are left alone and not counted.
 */
using AI_CRM.Core.Interfaces.MobileInbox;
using AI_CRM.Core.MobileInbox;
using AI_CRM.Core.MobileInbox.Documents;
using AI_CRM.Core.MobileInbox.Validation;

namespace AI_CRM.Services.MobileInbox;

/// <summary>Writes this PC's answer into waiting device handshakes.</summary>
public sealed class MobileHandshakeService : IMobileHandshakeService
{
    private readonly IMobileInboxPathResolver _paths;
    private readonly IMobileInboxFileSystem _fileSystem;
    private readonly IPcIdentityService _pc;
    private readonly HandshakeStore _handshakes;

    public MobileHandshakeService(IMobileInboxPathResolver paths, IMobileInboxFileSystem fileSystem, IPcIdentityService pc)
    {
        _paths = paths;
        _fileSystem = fileSystem;
        _pc = pc;
        _handshakes = new HandshakeStore(fileSystem);
    }

    /// <summary>Responded counts answers written; Skipped counts waiting devices whose answer could not be written.</summary>
    public Task<HandshakeSweepOutcome> RespondToWaitingDevicesAsync(CancellationToken ct)
    {
        var root = _paths.GetInboxRoot();
        if (root is null)
        {
            return Task.FromResult(new HandshakeSweepOutcome(0, 0));
        }

        var responded = 0;
        var skipped = 0;
        foreach (var deviceUuid in _fileSystem.GetDirectoryNames(MobileInboxLayout.DevicesRoot(root)))
        {
            ct.ThrowIfCancellationRequested();
            if (!MobileIdentifier.IsValidUuidV7(deviceUuid)
                || _handshakes.Read(root, deviceUuid).Document is not { State: HandshakeState.Waiting })
            {
                continue;
            }

            if (_handshakes.Respond(root, deviceUuid, _pc.PcUuid, _pc.PcName, root) == HandshakeResponseResult.Written)
            {
                responded++;
            }
            else
            {
                skipped++;
            }
        }

        return Task.FromResult(new HandshakeSweepOutcome(responded, skipped));
    }
}
