/*
 * Two PCs sharing one vault folder, each with its own per-user folders (database, settings) and
 * machine id: the first checks out and in, the second checks out and sees its data and shared
 * lists, and while the second holds the lock the first works read-only.
 */
using AI_CRM.Core.Domain.Entities;
using AI_CRM.Core.Domain.Results;
using AI_CRM.Core.Interfaces;
using AI_CRM.Core.Services;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace AI_CRM.Tests.Services;

/// <summary>
/// Tests in this xUnit collection run one after another, because UserFolders.Use is a static call
/// that each test changes.
/// </summary>
[Collection(nameof(UserFoldersCollection))]
public class CloudVaultTests
{
    private sealed class FixedMachine(string id) : IMachineIdentityService
    {
        /// <summary>
        /// Returns the PC name as the fingerprint, so the lock's DeviceId can be checked as "pc-b".
        /// </summary>
        public string GetFingerprint() => id;
    }

    private static async Task<ServiceTestHost> StartPcAsync(string root, string pc, string vault)
    {
        // The folders must be switched before the host starts, so AppDataPath.GetDir() resolves
        // inside this PC's own folder under root.
        UserFolders.Use(Path.Combine(root, pc));
        var host = await ServiceTestHost.StartAsync(dir: AppDataPath.GetDir(),
            configure: s => s.AddSingleton<IMachineIdentityService>(new FixedMachine(pc)));
        var settings = host.Get<ISecureSettingsService>();
        settings.Set("cloud_sync_enabled", "true");
        settings.Set("cloud_vault_path", vault);
        return host;
    }

    [Fact]
    public async Task A_second_pc_checks_out_what_the_first_checked_in()
    {
        using var folders = new UserFolders();
        var root = Directory.CreateTempSubdirectory("aicrm-vault-").FullName;
        var vault = Directory.CreateDirectory(Path.Combine(root, "OneDrive", "AI-CRM")).FullName;

        // pcA is disposed at the end of this block, before pcB starts, so its check-in is finished
        // by then.
        await using (var pcA = await StartPcAsync(root, "pc-a", vault))
        {
            Assert.Equal(CloudSyncMode.Normal, (await pcA.Get<ICloudSyncService>().CheckoutAsync()).Mode);
            await pcA.InScopeAsync(sp => sp.GetRequiredService<ICustomerRepository>()
                .AddAsync(new Customer { LastName = "山田", FirstName = "太郎", CreatedAt = DateTime.Now }));
            pcA.Get<ISecureSettingsService>().Set("segment_list", "一般,重要");
            await pcA.Get<ICloudSyncService>().CheckinAsync();
        }

        await using var pcB = await StartPcAsync(root, "pc-b", vault);
        var status = await pcB.Get<ICloudSyncService>().CheckoutAsync();
        Assert.Equal(CloudSyncMode.Normal, status.Mode);
        var names = await pcB.InScopeAsync(async sp => (await sp.GetRequiredService<ICustomerRepository>().GetAllAsync()).Select(c => c.Name).ToList());
        Assert.Equal(["山田 太郎"], names);
        Assert.Equal("一般,重要", pcB.Get<ISecureSettingsService>().Get("segment_list"));

        // pcA's per-user folder is used again while pcB is still undisposed and holding the lock.
        // Checkout therefore gives ReadOnly, naming pc-b as the holder.
        await using var pcAAgain = await StartPcAsync(root, "pc-a", vault);
        var readOnly = await pcAAgain.Get<ICloudSyncService>().CheckoutAsync();
        Assert.Equal((CloudSyncMode.ReadOnly, "pc-b"), (readOnly.Mode, readOnly.LockInfo!.DeviceId));
    }
}
