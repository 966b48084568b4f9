/*
 * Supplies the app data folder by delegating to AppDataPath.GetDir.
 */
using AI_CRM.Core.Interfaces;
using AI_CRM.Core.Services;

namespace AI_CRM.Services;

public sealed class DefaultAppDataPathProvider : IAppDataPathProvider
{
    public string GetAppDataDir() => AppDataPath.GetDir();
}
