/*
 * Linux platform services and the container as the program builds it: settings survive a restart
 * (encrypted, key file owner-only, the trial start kept), a lost key leaves empty settings instead
 * of a crash, and every registration of AddAiCrmCore + AddPlatformServices resolves.
 */
using AI_CRM.Core.Services;
using AI_CRM.Services;
using AI_CRM.Services.Platform;
using AI_CRM.Services.Platform.Linux;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace AI_CRM.Tests.Services;

public class SecureSettingsTests
{
    private static (string Enc, string Key) TempFiles()
    {
        var dir = Directory.CreateTempSubdirectory("aicrm-settings-").FullName;
        return (Path.Combine(dir, "settings.enc"), Path.Combine(dir, "settings.key"));
    }

    [Fact]
    public void Settings_and_trial_start_survive_a_restart()
    {
        var (enc, key) = TempFiles();
        var first = new LinuxSecureSettingsService(enc, key);
        first.Set("aggregation_base_url", "http://127.0.0.1:5080");
        new LicenseService(first, new LinuxMachineIdentityService()).GetStatus();

        var second = new LinuxSecureSettingsService(enc, key);
        Assert.Equal("http://127.0.0.1:5080", second.Get("aggregation_base_url"));
        Assert.NotNull(second.Get("license_trial_start"));
        Assert.Equal(first.Get("license_trial_start"), second.Get("license_trial_start"));
        Assert.DoesNotContain("127.0.0.1", File.ReadAllText(enc));
        Assert.Equal(UnixFileMode.UserRead | UnixFileMode.UserWrite, File.GetUnixFileMode(key));

        second.Set("aggregation_base_url", "");
        Assert.Null(new LinuxSecureSettingsService(enc, key).Get("aggregation_base_url"));
    }

    [Fact]
    public void A_lost_key_gives_empty_settings_that_can_be_written_again()
    {
        var (enc, key) = TempFiles();
        new LinuxSecureSettingsService(enc, key).Set("smtp_host", "mail.example.jp");
        File.Delete(key);

        var afterLoss = new LinuxSecureSettingsService(enc, key);
        Assert.Null(afterLoss.Get("smtp_host"));
        afterLoss.Set("smtp_host", "smtp.example.jp");
        Assert.Equal("smtp.example.jp", new LinuxSecureSettingsService(enc, key).Get("smtp_host"));
    }
}

[Collection(nameof(UserFoldersCollection))]
public class ContainerTests
{
    [Fact]
    public void Every_registration_resolves_on_linux()
    {
        using var folders = new UserFolders();
        var root = Directory.CreateTempSubdirectory("aicrm-di-").FullName;
        UserFolders.Use(root);
        var services = new ServiceCollection();
        services.AddAiCrmCore(Path.Combine(AppDataPath.GetDir(), "aicrm.db")).AddPlatformServices();
        using var provider = services.BuildServiceProvider(new ServiceProviderOptions { ValidateOnBuild = true, ValidateScopes = true });
        using var scope = provider.CreateScope();

        foreach (var type in services.Select(d => d.ServiceType).Where(t => !t.IsGenericTypeDefinition).Distinct())
            Assert.NotNull(scope.ServiceProvider.GetRequiredService(type));
        Assert.StartsWith(root, AppDataPath.GetDir());
    }
}
