/*
 * The EF Core context over the SQLite file (aicrm.db). It lists one DbSet per table the
 * repositories and services query, and OnModelCreating adds what the conventions cannot infer:
 * the composite keys of the link rows, the string key of mobile import jobs, the company master
 * link beside the free-text Company column, the one-to-one SES profile and the unique pair of a
 * duplicate exclusion. Segment and TargetSegment are TEXT columns that are never NULL (empty
 * means none), as the SegmentToString migration leaves them. The schema is created and upgraded
 * by the migrations in AI_CRM.Data.Migrations.
 */
using AI_CRM.Core.Domain.Entities;
using Microsoft.EntityFrameworkCore;

namespace AI_CRM.Data;

/// <summary>アプリの DB コンテキスト（SQLite）。</summary>
public class AppDbContext : DbContext
{
    public AppDbContext(DbContextOptions<AppDbContext> options) : base(options) { }

    public DbSet<Customer> Customers => Set<Customer>();
    public DbSet<EmailAddress> EmailAddresses => Set<EmailAddress>();
    public DbSet<PhoneNumber> PhoneNumbers => Set<PhoneNumber>();
    public DbSet<SnsAccount> SnsAccounts => Set<SnsAccount>();
    public DbSet<BusinessCard> BusinessCards => Set<BusinessCard>();
    public DbSet<Company> Companies => Set<Company>();
    public DbSet<Tag> Tags => Set<Tag>();
    public DbSet<CustomerTag> CustomerTags => Set<CustomerTag>();
    public DbSet<Event> Events => Set<Event>();
    public DbSet<CustomerEvent> CustomerEvents => Set<CustomerEvent>();
    public DbSet<MeetingRecord> MeetingRecords => Set<MeetingRecord>();
    public DbSet<SesProfile> SesProfiles => Set<SesProfile>();
    public DbSet<SesSkill> SesSkills => Set<SesSkill>();
    public DbSet<MessageTemplate> MessageTemplates => Set<MessageTemplate>();
    public DbSet<MessageSendHistory> MessageSendHistories => Set<MessageSendHistory>();
    public DbSet<EmailQueueItem> EmailQueueItems => Set<EmailQueueItem>();
    public DbSet<UserAccount> UserAccounts => Set<UserAccount>();
    public DbSet<AuditLog> AuditLogs => Set<AuditLog>();
    public DbSet<MobileImportJob> MobileImportJobs => Set<MobileImportJob>();
    public DbSet<DuplicateExclusion> DuplicateExclusions => Set<DuplicateExclusion>();
    public DbSet<CustomFieldDefinition> CustomFieldDefinitions => Set<CustomFieldDefinition>();
    public DbSet<CustomFieldValue> CustomFieldValues => Set<CustomFieldValue>();

    protected override void OnModelCreating(ModelBuilder b)
    {
        b.Entity<Customer>(e =>
        {
            e.ToTable("Customers");
            // 会社名（自由入力）とは別に、会社マスタへの任意リンク。会社を消すとリンクだけ外れる。
            e.HasOne(c => c.CompanyMaster).WithMany().HasForeignKey(c => c.CompanyId).OnDelete(DeleteBehavior.SetNull);
            e.HasOne(c => c.SesProfile).WithOne(p => p.Customer).HasForeignKey<SesProfile>(p => p.CustomerId);
            e.Property(c => c.Segment).IsRequired().HasDefaultValue("");
        });
        b.Entity<MessageTemplate>(e =>
        {
            e.ToTable("MessageTemplates");
            e.Property(t => t.TargetSegment).IsRequired().HasDefaultValue("");
        });
        b.Entity<CustomerTag>().HasKey(ct => new { ct.CustomerId, ct.TagId });
        b.Entity<CustomerEvent>().HasKey(ce => new { ce.CustomerId, ce.EventId });
        b.Entity<CustomerSesSkill>().HasKey(cs => new { cs.CustomerId, cs.SesSkillId });
        b.Entity<CustomFieldValue>().HasOne<Customer>().WithMany().HasForeignKey(v => v.CustomerId);
        // 同じキャプチャの二重登録は主キー違反で弾く（MobileImportJobRepository が捕まえる）。
        b.Entity<MobileImportJob>().HasKey(j => j.CaptureId);
        b.Entity<DuplicateExclusion>().HasIndex(x => new { x.CustomerIdLow, x.CustomerIdHigh }).IsUnique();
    }
}
