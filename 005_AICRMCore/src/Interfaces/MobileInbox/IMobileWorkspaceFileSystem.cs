/*
 * Gives workspace code its own directory listing, directory creation, recursive deletion, file
 * creation and read streams, all rooted under WorkspaceRoot. Every member takes a path string that
 * the caller builds.
 */
namespace AI_CRM.Core.Interfaces.MobileInbox
{
    // The work_<bound uuid>/ subtree the PC owns. A
    // separate interface from IMobileInboxFileSystem, deliberately: the
    // import path copies *out of* the inbox but must never write, resize,
    // or touch a hash anywhere near it — a second seam is what makes that
    // rule statically enforceable rather than a matter of discipline.
    public interface IMobileWorkspaceFileSystem
    {
        /// <summary>
        /// This is the one path the seam exposes itself; callers derive the paths they pass to the
        /// other members from it.
        /// </summary>
        string WorkspaceRoot { get; }

        bool DirectoryExists(string path);
        IReadOnlyList<string> GetDirectoryNames(string path);

        /// <summary>
        /// Returns nothing, so success shows only as the absence of an exception or through a later
        /// DirectoryExists check.
        /// </summary>
        void CreateDirectory(string path);

        // Delete the directory and everything under it — only ever called on
        // a work_ directory this PC already proved the ownership marker for,
        // never on anything else.
        void DeleteDirectory(string path);

        // Create a new empty file for writing, truncating any existing one of
        // the right name — never a touch to anything under the inbox.
        Stream CreateFile(string path);

        // Read-only, for the PC's own record hash and cold row refresh.
        Stream OpenForRead(string path);
    }
}
