/*
 * Registers the OS-specific implementations of secure settings, machine identity and placeholder
 * detection as singletons, choosing them by a runtime check of the current OS.
 */
using Microsoft.Extensions.DependencyInjection;
using AI_CRM.Core.Interfaces;
using AI_CRM.Services.Platform.Windows;
using AI_CRM.Services.Platform.MacOS;
using AI_CRM.Services.Platform.Linux;

namespace AI_CRM.Services.Platform;

public static class PlatformServiceCollectionExtensions
{
    /// <summary>
    /// OS 依存の実装 3 種（セキュア設定 / マシン ID / プレースホルダ検出）を登録する。
    /// OS 判定は <c>OperatingSystem.IsXxx()</c> のランタイム判定。
    /// </summary>
    public static IServiceCollection AddPlatformServices(this IServiceCollection services)
    {
        // Windows is tested first, and each branch registers all three interfaces so that none is
        // left unresolved.
        if (OperatingSystem.IsWindows())
        {
            services.AddSingleton<ISecureSettingsService, WindowsSecureSettingsService>();
            services.AddSingleton<IMachineIdentityService, WindowsMachineIdentityService>();
            services.AddSingleton<IPlaceholderDetector, WindowsPlaceholderDetector>();
        }
        else if (OperatingSystem.IsMacOS())
        {
            services.AddSingleton<ISecureSettingsService, MacSecureSettingsService>();
            services.AddSingleton<IMachineIdentityService, MacMachineIdentityService>();
            services.AddSingleton<IPlaceholderDetector, MacPlaceholderDetector>();
        }
        else if (OperatingSystem.IsLinux())
        {
            services.AddSingleton<ISecureSettingsService, LinuxSecureSettingsService>();
            services.AddSingleton<IMachineIdentityService, LinuxMachineIdentityService>();
            services.AddSingleton<IPlaceholderDetector, LinuxPlaceholderDetector>();
        }
        else
        {
            // Any other OS fails here at registration, so the application cannot start without
            // one of the three supported sets.
            throw new PlatformNotSupportedException(
                "AI-CRM がサポートするのは Windows / macOS / Linux のみです。");
        }

        return services;
    }
}
