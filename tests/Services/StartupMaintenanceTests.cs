/*
 * The database steps of the start-up over two runs of the program: the first backs up the old
 * database before migrating it, the second swaps in a backup (copied while the program ran)
 * staged as pending_restore.db.
 */
using AI_CRM.Core.Domain.Entities;
using AI_CRM.Core.Interfaces;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace AI_CRM.Tests.Services;

public class StartupMaintenanceTests
{
    [Fact]
    public async Task Old_database_is_backed_up_before_migrating_and_a_staged_restore_is_swapped_in()
    {
        // staged will hold a copy of a database that holds one customer, taken from a separately
        // started host. It is placed as pending_restore.db only after the first run, so that run
        // finds nothing to restore.
        string staged;
        await using (var source = await ServiceTestHost.StartAsync())
        {
            await source.InScopeAsync(sp => sp.GetRequiredService<ICustomerRepository>()
                .AddAsync(new Customer { LastName = "山田", FirstName = "太郎", CreatedAt = DateTime.Now }));
            // The copy is made inside the using block, while the source host still runs, matching
            // a backup copied during use.
            File.Copy(Path.Combine(source.Dir, "aicrm.db"), staged = Path.Combine(source.Dir, "backup.db"));
        }
        var dir = Directory.CreateTempSubdirectory("aicrm-restore-").FullName;
        // An empty aicrm.db gives the first run an existing old database to back up before
        // migrating. With prepare: false, the test calls the maintenance steps itself, in start-up
        // order.
        File.WriteAllBytes(Path.Combine(dir, "aicrm.db"), []);

        await using (var first = await ServiceTestHost.StartAsync(dir: dir, prepare: false))
        {
            await first.InScopeAsync(async sp =>
            {
                var maintenance = sp.GetRequiredService<IStartupMaintenanceService>();
                // No pending_restore.db exists yet, so ApplyPendingRestore reports false and the
                // existing file stays in place.
                Assert.False(maintenance.ApplyPendingRestore());
                await maintenance.PrepareDatabaseAsync(createV1Backup: true);
                return 0;
            });
        }
        // Exactly one aicrm_v1_backup_*.db is left by the first run's
        // PrepareDatabaseAsync(createV1Backup: true).
        Assert.Single(Directory.GetFiles(dir, "aicrm_v1_backup_*.db"));
        File.Copy(staged, Path.Combine(dir, "pending_restore.db"));

        await using var second = await ServiceTestHost.StartAsync(dir: dir, prepare: false);
        var names = await second.InScopeAsync(async sp =>
        {
            var maintenance = sp.GetRequiredService<IStartupMaintenanceService>();
            // Restore comes before PrepareDatabaseAsync, so the swapped-in file is the one
            // prepared and then read back by the repository.
            Assert.True(maintenance.ApplyPendingRestore());
            await maintenance.PrepareDatabaseAsync(createV1Backup: true);
            return (await sp.GetRequiredService<ICustomerRepository>().GetAllAsync()).Select(c => c.Name).ToList();
        });
        // Name joins last and first name with one space.
        Assert.Equal(["山田 太郎"], names);
        Assert.False(File.Exists(Path.Combine(dir, "pending_restore.db")));
        // The second run, asked again to create a v1 backup, adds no second one.
        Assert.Single(Directory.GetFiles(dir, "aicrm_v1_backup_*.db"));
    }
}
