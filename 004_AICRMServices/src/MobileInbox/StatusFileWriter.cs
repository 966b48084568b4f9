/*
 * Reads and rewrites the small JSON files the PC shares with the phone (status and handshake).
 * Files are only ever updated in place, never created: the phone creates them, and a missing file
 * is reported rather than made. An update reads the current bytes, lets the caller decide the new
 * content, writes it over the same handle, forces it to disk and reads it back to confirm. Both
 * directions are capped at the inbox JSON size limit.
 */
using AI_CRM.Core.Interfaces.MobileInbox;
using AI_CRM.Core.MobileInbox;

namespace AI_CRM.Services.MobileInbox;

/// <summary>Result of <see cref="StatusFileWriter.Read"/>.</summary>
internal enum InboxFileReadKind
{
    Success,
    FileMissing,
    TooLarge,
}

/// <summary>Result of <see cref="StatusFileWriter.Update"/>.</summary>
internal enum InboxFileWriteKind
{
    Written,
    /// <summary>The callback returned null, so nothing was written.</summary>
    Skipped,
    FileMissing,
    TooLarge,
    VerificationFailed,
}

/// <summary>In-place reader and writer of the inbox's shared JSON files.</summary>
internal sealed class StatusFileWriter
{
    private const int MaxBytes = MobileInboxLimits.MaxSidecarJsonBytes;

    private readonly IMobileInboxFileSystem _fileSystem;

    internal StatusFileWriter(IMobileInboxFileSystem fileSystem)
    {
        _fileSystem = fileSystem;
    }

    /// <summary>Reads the whole file; bytes is empty unless Success is returned.</summary>
    internal InboxFileReadKind Read(string path, out byte[] bytes)
    {
        bytes = [];
        using var stream = _fileSystem.OpenExistingForRead(path);
        if (stream is null)
        {
            return InboxFileReadKind.FileMissing;
        }

        return TryReadAll(stream, out bytes) ? InboxFileReadKind.Success : InboxFileReadKind.TooLarge;
    }

    /// <summary>
    /// Hands the current bytes to <paramref name="transform"/> and writes what it returns in place;
    /// null from the callback leaves the file untouched.
    /// </summary>
    internal InboxFileWriteKind Update(string path, Func<ReadOnlyMemory<byte>, byte[]?> transform)
    {
        using var stream = _fileSystem.OpenExistingForUpdate(path);
        if (stream is null)
        {
            return InboxFileWriteKind.FileMissing;
        }

        if (!TryReadAll(stream, out var current))
        {
            return InboxFileWriteKind.TooLarge;
        }

        var next = transform(current);
        if (next is null)
        {
            return InboxFileWriteKind.Skipped;
        }
        if (next.Length > MaxBytes)
        {
            return InboxFileWriteKind.TooLarge;
        }

        stream.Position = 0;
        stream.Write(next);
        stream.SetLength(next.Length);
        _fileSystem.FlushToDisk(stream);

        stream.Position = 0;
        return TryReadAll(stream, out var written) && written.AsSpan().SequenceEqual(next)
            ? InboxFileWriteKind.Written
            : InboxFileWriteKind.VerificationFailed;
    }

    private static bool TryReadAll(Stream stream, out byte[] bytes)
    {
        bytes = [];
        using var buffer = new MemoryStream();
        var chunk = new byte[8192];
        int read;
        while ((read = stream.Read(chunk, 0, chunk.Length)) > 0)
        {
            buffer.Write(chunk, 0, read);
            if (buffer.Length > MaxBytes)
            {
                return false;
            }
        }

        bytes = buffer.ToArray();
        return true;
    }
}
