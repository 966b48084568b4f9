/*
 * The data part against a real SQLite file in a temporary folder, with the context built as
 * AddAiCrmCore builds it (SQLite file, audit interceptor with the signed-in member). Covers the
 * migrations (empty file, and a file at the schema before SegmentToString holding number codes),
 * the customer search, tag rename/merge, duplicate exclusions, audit rows and the mobile import
 * job ledger.
 */
using AI_CRM.Core.Domain.Entities;
using AI_CRM.Core.Domain.Enums;
using AI_CRM.Core.Domain.Queries;
using AI_CRM.Core.Services;
using AI_CRM.Data;
using AI_CRM.Data.Repositories;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Xunit;

namespace AI_CRM.Tests.Data;

/// <summary>
/// Each test runs on a new instance of this class, so every test gets its own folder and database
/// file, and Dispose removes both once the test's contexts are disposed.
/// </summary>
public sealed class DataTests : IDisposable
{
    /// <summary>
    /// The folder name gets a unique suffix, so tests that run at the same time never share a file.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("aicrm-data-").FullName;
    /// <summary>
    /// Every context made by NewContext shares this user service through its audit interceptor, so
    /// signing in here changes who the later audit rows name.
    /// </summary>
    private readonly CurrentUserService _user = new();

    /// <summary>
    /// Pooling is turned off so that disposing a context really closes its SQLite connection and no
    /// open handle stops Dispose from deleting the folder. Each call opens a separate context on
    /// the same file, which lets a test compare two contexts.
    /// </summary>
    private AppDbContext NewContext() => new(new DbContextOptionsBuilder<AppDbContext>()
        .UseSqlite($"Data Source={Path.Combine(_dir, "aicrm.db")};Pooling=False")
        .AddInterceptors(new AuditSaveChangesInterceptor(_user))
        .Options);

    /// <summary>
    /// The caller owns the returned context and must dispose it; all migrations are applied before
    /// it is returned.
    /// </summary>
    private async Task<AppDbContext> MigratedAsync()
    {
        var db = NewContext();
        await db.Database.MigrateAsync();
        return db;
    }

    /// <summary>
    /// Deletes recursively because the SQLite file, and any side files it leaves, sit inside the
    /// folder.
    /// </summary>
    public void Dispose() => Directory.Delete(_dir, true);

    [Fact]
    public async Task MigrateOnEmptyFileGivesCurrentSchema()
    {
        await using var db = await MigratedAsync();
        // Applied migrations must equal the full list, and the model must have no changes beyond
        // the last migration snapshot.
        Assert.Equal(db.Database.GetMigrations(), await db.Database.GetAppliedMigrationsAsync());
        Assert.False(db.Database.HasPendingModelChanges());
        // Segment and TargetSegment are stored as text labels, and SES is read back unchanged.
        db.Customers.Add(new Customer { LastName = "山田", FirstName = "太郎", Segment = "SES" });
        db.MessageTemplates.Add(new MessageTemplate { Name = "御礼", TargetSegment = "全顧客共通" });
        await db.SaveChangesAsync();
        Assert.Equal("SES", (await db.Customers.AsNoTracking().SingleAsync()).Segment);
    }

    [Fact]
    public async Task MigrateConvertsIntegerSegmentsToLabels()
    {
        // This context is disposed before MigratedAsync opens the file again, so the old schema is
        // committed and released first.
        await using (var old = NewContext())
        {
            // GetMigrations lists the migrations in order, so First is the oldest and leaves
            // Segment as an integer column.
            var first = old.Database.GetMigrations().First();
            await old.GetService<IMigrator>().MigrateAsync(first);
            // The interpolated values become SQL parameters, so each code is stored as an integer,
            // just as the old schema wrote it.
            foreach (var code in new[] { 0, 1, 5 })
                await old.Database.ExecuteSqlAsync(
                    $"INSERT INTO Customers (LastName, FirstName, Segment, IsActive, IsOptedOut, CreatedAt) VALUES ('姓', '名', {code}, 1, 0, '2024-01-01')");
            // The template's TargetSegment code also goes in as a parameter, so it is stored as an
            // integer too.
            await old.Database.ExecuteSqlAsync(
                $"INSERT INTO MessageTemplates (Name, TemplateType, TargetSegment, Subject, Body, IsHtml, CreatedAt, UpdatedAt) VALUES ('t', 0, {2}, 's', 'b', 0, '2024-01-01', '2024-01-01')");
        }

        // Migrating the rest of the way converts the integer columns in the rows written above.
        await using var db = await MigratedAsync();
        // Code 0 becomes 一般 and 1 becomes SES. Code 5 has no label, so its digits are kept as the
        // text 5 and the row is not dropped.
        Assert.Equal(new[] { "一般", "SES", "5" }, await db.Customers.OrderBy(c => c.Id).Select(c => c.Segment).ToListAsync());
        // The template's code 2 becomes the label for all customers.
        Assert.Equal("全顧客共通", (await db.MessageTemplates.SingleAsync()).TargetSegment);
    }

    [Fact]
    public async Task SearchFiltersSortsAndPages()
    {
        await using var db = await MigratedAsync();
        var industry = new Tag { Name = "製造業", Category = TagCategory.Industry };
        // Customer 5 is 一般 and so falls outside the SES filter. Customer 4 gets no industry tag.
        // Customers 1 to 3 match both filters.
        for (var i = 1; i <= 5; i++)
        {
            var c = new Customer
            {
                LastName = $"客{i}", FirstName = "様", Segment = i == 5 ? "一般" : "SES",
                LastContactedAt = new DateTime(2024, 1, i), CreatedAt = new DateTime(2023, 1, i),
            };
            if (i != 4) c.CustomerTags.Add(new CustomerTag { Tag = industry });
            db.Customers.Add(c);
        }
        await db.SaveChangesAsync();
        var repo = new CustomerRepository(db);
        var query = new CustomerSearchQuery
        {
            Segment = "SES", IndustryCategory = IndustryCategory.Unknown,
            SortColumn = CustomerSortColumn.LastContactedAt, SortDescending = true, Page = 2, PageSize = 2,
        };

        // Three matches, customers 1 to 3. LastContactedAt descending orders them 3, 2, 1, so page
        // 2 of size 2 holds only customer 1.
        Assert.Equal(3, await repo.CountAsync(query));
        Assert.Equal(new[] { "客1" }, (await repo.SearchAsync(query)).Select(c => c.LastName));

        // 更新日時の並びは、未更新なら登録日時で比べる。
        await repo.UpdateAsync(await db.Customers.SingleAsync(c => c.LastName == "客1"));
        // Customer 1 now has an UpdatedAt set by UpdateAsync and comes first. The others have
        // never been updated, so their CreatedAt values (5 down to 2) decide the order.
        var byUpdated = await repo.SearchAsync(new CustomerSearchQuery { SortColumn = CustomerSortColumn.UpdatedAt, SortDescending = true });
        Assert.Equal(new[] { "客1", "客5", "客4", "客3", "客2" }, byUpdated.Select(c => c.LastName));
    }

    [Fact]
    public async Task RenameOntoExistingNameMergesTags()
    {
        await using var db = await MigratedAsync();
        // NormalizedName is set here directly, so the rename below is compared with these stored
        // values.
        var dx = new Tag { Name = "DX", NormalizedName = "dx" };
        var other = new Tag { Name = "デジタル", NormalizedName = "デジタル" };
        db.Customers.AddRange(
            new Customer { LastName = "A", CustomerTags = { new CustomerTag { Tag = dx }, new CustomerTag { Tag = other } } },
            new Customer { LastName = "B", CustomerTags = { new CustomerTag { Tag = other } } });
        await db.SaveChangesAsync();

        // The new name is full-width with a trailing space. It collides with dx after normalising,
        // so the tags merge instead of both existing.
        await new TagRepository(db).RenameTagAsync(other.Id, "ＤＸ ");

        // SingleAsync also proves the renamed tag row was removed.
        var tag = await db.Tags.Include(t => t.CustomerTags).SingleAsync();
        // The survivor keeps dx's Id and takes the trimmed new name. It has 2 links, not 3,
        // because customer A's link to both tags collapses to one.
        Assert.Equal((dx.Id, "ＤＸ", 2), (tag.Id, tag.Name, tag.CustomerTags.Count));
    }

    [Fact]
    public async Task DuplicateExclusionStoresEachPairOnce()
    {
        await using var db = await MigratedAsync();
        var repo = new DuplicateExclusionRepository(db);

        // (5, 2) and (2, 5) are the same pair, so after this call the pair is stored only once.
        await repo.AddAsync(new[] { (5, 2), (2, 5) });
        // (2, 5) already exists and is skipped. (7, 3) is stored as (3, 7), smaller id first, as
        // the assertion shows.
        await repo.AddAsync(new[] { (2, 5), (7, 3) });
        // Tuples order by their first item and then by their second, so the expected list is in a
        // fixed order.
        Assert.Equal(new[] { (2, 5), (3, 7) }, (await repo.GetAllPairsAsync()).OrderBy(p => p));

        // Arguments in reverse order still remove the stored (3, 7).
        await repo.RemoveAsync(7, 3);
        Assert.Equal(new[] { (2, 5) }, await repo.GetAllPairsAsync());
    }

    [Fact]
    public async Task SavingWritesAuditRowsOfSignedInMember()
    {
        // Sign-in happens before the context exists. The interceptor reads the shared user
        // service, so it still picks this member up.
        _user.SignIn(new UserAccount { DisplayName = "佐藤", Role = UserRole.Admin });
        await using var db = await MigratedAsync();
        var customers = new CustomerRepository(db);
        var customer = await customers.AddAsync(new Customer { LastName = "山田", FirstName = "太郎" });
        customer.LastName = "山本";
        await customers.UpdateAsync(customer);
        db.Tags.Add(new Tag { Name = "x" });
        await db.SaveChangesAsync();

        // Only Customer rows are returned, newest first, so the update comes before the insert.
        var logs = (await new AuditLogRepository(db).SearchAsync(new AuditLogQuery { EntityType = "Customer" })).ToList();
        Assert.Equal(new[] { AuditAction.Update, AuditAction.Insert }, logs.Select(l => l.Action));
        Assert.All(logs, l => Assert.Equal((customer.Id.ToString(), "佐藤", Environment.MachineName, _user.CurrentUser!.Id),
            (l.EntityId, l.UserNameSnapshot, l.DeviceName, l.UserId!.Value)));
        // Only modified columns are listed. UpdatedAt appears next to LastName because UpdateAsync
        // sets it.
        Assert.Equal("[\"LastName\",\"UpdatedAt\"]", logs[0].ChangedColumns);
        // With no filter, the tag insert is counted as well: two customer rows plus one tag row.
        Assert.Equal(3, await new AuditLogRepository(db).CountAsync(new AuditLogQuery()));
    }

    [Fact]
    public async Task ImportedMobileJobIsSettled()
    {
        await using var db = await MigratedAsync();
        var repo = new MobileImportJobRepository(db);
        var job = new MobileImportJob { CaptureId = "a", DeviceUuid = "d", Status = MobileImportJobStatus.Processing };
        Assert.True(await repo.TryInsertProcessingAsync(job));
        // A second context has no tracked entities to compare, so the refusal of the same capture
        // and device must come from the database itself.
        await using (var other = NewContext())
            Assert.False(await new MobileImportJobRepository(other).TryInsertProcessingAsync(new MobileImportJob { CaptureId = "a", DeviceUuid = "d" }));
        // A job still in Processing counts as unsettled.
        Assert.Single(await repo.GetUnsettledAsync());

        job.Status = MobileImportJobStatus.Imported;
        // Once the job is marked Imported, it no longer appears among the unsettled jobs.
        await repo.UpdateAsync(job);
        Assert.Empty(await repo.GetUnsettledAsync());
    }
}
