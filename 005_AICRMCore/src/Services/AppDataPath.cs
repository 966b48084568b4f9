/*
 * Resolves the per-user data folder: GetRoamingRoot picks the platform base folder, and GetDir
 * appends AI-CRM beneath it.
 */
namespace AI_CRM.Core.Services;

public static class AppDataPath
{
    public static string GetDir()
    {
        string dir = Path.Combine(GetRoamingRoot(), "AI-CRM");
        // CreateDirectory does nothing when the folder exists, so repeated calls are harmless and
        // callers get an existing folder.
        Directory.CreateDirectory(dir);
        return dir;
    }

    public static string GetRoamingRoot()
    {
        if (OperatingSystem.IsMacOS())
        {
            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                "Library",
                "Application Support");
        }

        return Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create);
    }
}
