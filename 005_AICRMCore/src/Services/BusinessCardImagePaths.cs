/*
 * Turns stored card image paths into full paths: rooted paths pass through, and relative ones are
 * joined to a per-user BusinessCards folder.
 */
namespace AI_CRM.Core.Services;

public static class BusinessCardImagePaths
{
    public static string ImageRoot
    {
        get
        {
            // On macOS images sit under the GetRoamingRoot base; elsewhere they use local, not
            // roaming, application data.
            if (OperatingSystem.IsMacOS())
                return Path.Combine(AppDataPath.GetRoamingRoot(), "AI-CRM", "BusinessCards");

            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create),
                "AI-CRM", "BusinessCards");
        }
    }

    public static string ResolvePath(string? relativeOrAbsolute)
    {
        if (string.IsNullOrWhiteSpace(relativeOrAbsolute))
            return relativeOrAbsolute!;

        if (Path.IsPathRooted(relativeOrAbsolute))
            return relativeOrAbsolute;

        // Forward slashes are converted, so on Windows "cards/a.png" becomes "cards\a.png" before
        // being joined to ImageRoot.
        var normalized = relativeOrAbsolute.Replace('/', Path.DirectorySeparatorChar);
        return Path.Combine(ImageRoot, normalized);
    }
}
