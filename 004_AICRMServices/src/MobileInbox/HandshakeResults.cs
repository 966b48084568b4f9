/*
 * The outcomes of reading a device handshake and of writing the PC's answer into it.
 */
namespace AI_CRM.Services.MobileInbox;

/// <summary>Result kind of <see cref="HandshakeStore.Read"/>.</summary>
internal enum HandshakeReadKind
{
    Success,
    FileMissing,
    /// <summary>The file looks half-written; read it again on a later pass.</summary>
    RetryLater,
    Rejected,
}

/// <summary>Result of <see cref="HandshakeStore.Respond"/>.</summary>
internal enum HandshakeResponseResult
{
    Written,
    FileMissing,
    Rejected,
    /// <summary>The file looks half-written, so no answer was composed.</summary>
    NotParsed,
    /// <summary>The handshake is no longer waiting for a PC.</summary>
    Superseded,
    /// <summary>The answer was written but did not read back the same.</summary>
    StatusCommitFailed,
}
