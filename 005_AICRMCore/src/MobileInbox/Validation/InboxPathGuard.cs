/*
 * Keeps file names taken from the phone's files inside the pending folder. Only bare file names
 * pass: no separators, no drive colon, no "." or "..", no control characters, and no trailing dot
 * or space that Windows would strip. The containment check is lexical; link checks are the file
 * system's job.
 */
namespace AI_CRM.Core.MobileInbox.Validation;

/// <summary>受信箱のファイル名がフォルダの外を指さないことの検査。</summary>
public static class InboxPathGuard
{
    /// <summary>フォルダ要素を含まない、そのまま使えるファイル名なら true。</summary>
    public static bool IsSafeBaseName(string name)
    {
        if (string.IsNullOrWhiteSpace(name) || name.Length > MobileInboxLimits.MaxFileNameLength
            || name is "." or ".." || name.EndsWith('.') || name.EndsWith(' '))
        {
            return false;
        }

        foreach (var c in name)
        {
            if (c is '/' or '\\' or ':' or '*' or '?' or '"' or '<' or '>' or '|' || char.IsControl(c))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// <paramref name="fileName"/> が <paramref name="folder"/> の直下を指すなら true と、その絶対パスを返す。
    /// </summary>
    public static bool IsWithinPendingDirectory(string folder, string fileName, out string resolved)
    {
        resolved = string.Empty;
        if (string.IsNullOrWhiteSpace(folder) || !IsSafeBaseName(fileName))
        {
            return false;
        }

        var root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(folder));
        var candidate = Path.GetFullPath(Path.Combine(root, fileName));
        // The parent of the resolved path must be the folder itself, not a sub- or sibling folder.
        if (!string.Equals(Path.GetDirectoryName(candidate), root, StringComparison.Ordinal))
        {
            return false;
        }

        resolved = candidate;
        return true;
    }
}
