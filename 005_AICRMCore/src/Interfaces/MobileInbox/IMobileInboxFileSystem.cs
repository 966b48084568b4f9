/*
 * Wraps every inbox file-system operation behind one interface, so callers depend on this contract
 * instead of System.IO directly; every member takes a plain path string except FlushToDisk, which
 * acts on an open stream.
 */
namespace AI_CRM.Core.Interfaces.MobileInbox
{
    public interface IMobileInboxFileSystem
    {
        bool DirectoryExists(string path);
        IReadOnlyList<string> GetDirectoryNames(string path);
        IReadOnlyList<string> GetFileNames(string path);
        bool FileExists(string path);
        /// <summary>
        /// The result is nullable, so callers must handle a null length rather than read it as
        /// zero; GetLastWriteTimeUtc below follows the same pattern.
        /// </summary>
        long? GetFileLength(string path);
        DateTimeOffset? GetLastWriteTimeUtc(string path);
        bool IsLink(string path);
        Stream? OpenExistingForUpdate(string path);
        Stream? OpenExistingForRead(string path);
        // Force the read handle's content onto
        // durable storage so the in-place zero-fill overwrite is not
        // only in the OS page cache when it is later renamed away. This
        // makes the final-prefix-pass durability claim actually true.
        void FlushToDisk(Stream stream);
        bool DeleteFile(string path);
    }
}
