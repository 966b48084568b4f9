/*
 * Writes one AuditLog row for every added, changed or deleted entity of the types the audit
 * screen knows, inside the same save. Each row keeps the signed-in member (id and a copy of the
 * name), this PC's name, the changed column names as a JSON array and the values before and after
 * as JSON objects. Keys of added rows are only known once the database has assigned them, so
 * their EntityId is filled in after the save by a second, small save of the audit rows alone.
 * If a save fails, the audit rows it added are dropped again so a retry does not write them twice.
 */
using System.Text.Json;
using AI_CRM.Core.Domain.Entities;
using AI_CRM.Core.Domain.Enums;
using AI_CRM.Core.Interfaces;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.EntityFrameworkCore.Diagnostics;

namespace AI_CRM.Data;

/// <summary>保存時に監査ログを書き足すインターセプター（スコープごとに 1 つ）。</summary>
public class AuditSaveChangesInterceptor : SaveChangesInterceptor
{
    /// <summary>監査画面が表示名を持つエンティティ。これ以外（AuditLog 自身を含む）は記録しない。</summary>
    private static readonly HashSet<string> AuditedTypes =
    [
        "Customer", "Company", "MeetingRecord", "Event", "Tag", "CustomerTag", "CustomerEvent",
        "PhoneNumber", "EmailAddress", "SnsAccount", "BusinessCard", "MessageTemplate",
        "MessageSendHistory", "MessageSendDetail", "SesProfile", "CustomFieldDefinition",
        "CustomFieldValue", "UserAccount",
    ];

    private readonly ICurrentUserService _currentUser;
    private readonly List<(EntityEntry Entry, AuditLog Log)> _added = new();
    private readonly List<AuditLog> _pending = new();

    public AuditSaveChangesInterceptor(ICurrentUserService currentUser) => _currentUser = currentUser;

    public override InterceptionResult<int> SavingChanges(DbContextEventData eventData, InterceptionResult<int> result)
    {
        AddAuditRows(eventData.Context);
        return result;
    }

    public override ValueTask<InterceptionResult<int>> SavingChangesAsync(
        DbContextEventData eventData, InterceptionResult<int> result, CancellationToken cancellationToken = default)
    {
        AddAuditRows(eventData.Context);
        return ValueTask.FromResult(result);
    }

    public override int SavedChanges(SaveChangesCompletedEventData eventData, int result)
    {
        if (FillAddedKeys()) eventData.Context!.SaveChanges();
        return result;
    }

    public override async ValueTask<int> SavedChangesAsync(
        SaveChangesCompletedEventData eventData, int result, CancellationToken cancellationToken = default)
    {
        if (FillAddedKeys()) await eventData.Context!.SaveChangesAsync(cancellationToken);
        return result;
    }

    public override void SaveChangesFailed(DbContextErrorEventData eventData) => DropPending(eventData.Context);

    public override Task SaveChangesFailedAsync(DbContextErrorEventData eventData, CancellationToken cancellationToken = default)
    {
        DropPending(eventData.Context);
        return Task.CompletedTask;
    }

    private void AddAuditRows(DbContext? context)
    {
        if (context is null) return;
        _added.Clear();
        _pending.Clear();
        var user = _currentUser.CurrentUser;
        var entries = context.ChangeTracker.Entries()
            .Where(e => (e.State is EntityState.Added or EntityState.Modified or EntityState.Deleted)
                        && AuditedTypes.Contains(e.Metadata.ClrType.Name))
            .ToList();
        foreach (var entry in entries)
        {
            var props = entry.Properties.Where(p => !p.Metadata.IsPrimaryKey()).ToList();
            var changed = entry.State switch
            {
                EntityState.Added => props.Where(p => p.CurrentValue is not null).ToList(),
                EntityState.Modified => props.Where(p => p.IsModified && !Equals(p.OriginalValue, p.CurrentValue)).ToList(),
                _ => new List<PropertyEntry>(),
            };
            // Update() で付け直した実体は元の値を持たないため、書き込まれる列をそのまま変更列とする。
            if (entry.State == EntityState.Modified && changed.Count == 0)
                changed = props.Where(p => p.IsModified).ToList();
            var log = new AuditLog
            {
                TimestampUtc = DateTime.UtcNow,
                EntityType = entry.Metadata.ClrType.Name,
                EntityId = KeyText(entry),
                Action = entry.State switch
                {
                    EntityState.Added => AuditAction.Insert,
                    EntityState.Modified => AuditAction.Update,
                    _ => AuditAction.Delete,
                },
                ChangedColumns = JsonSerializer.Serialize(changed.Select(p => p.Metadata.Name)),
                OldValues = entry.State == EntityState.Added ? null
                    : JsonSerializer.Serialize((entry.State == EntityState.Deleted ? props : changed)
                        .ToDictionary(p => p.Metadata.Name, p => p.OriginalValue)),
                NewValues = entry.State == EntityState.Deleted ? null
                    : JsonSerializer.Serialize(changed.ToDictionary(p => p.Metadata.Name, p => p.CurrentValue)),
                UserId = user?.Id,
                UserNameSnapshot = user?.DisplayName,
                DeviceName = Environment.MachineName,
            };
            if (entry.State == EntityState.Added) _added.Add((entry, log));
            _pending.Add(log);
        }
        context.AddRange(_pending);
    }

    /// <summary>追加行の採番済みキーを監査行へ書き写す。書き写したものがあれば true。</summary>
    private bool FillAddedKeys()
    {
        _pending.Clear();
        if (_added.Count == 0) return false;
        foreach (var (entry, log) in _added) log.EntityId = KeyText(entry);
        _added.Clear();
        return true;
    }

    private void DropPending(DbContext? context)
    {
        foreach (var log in _pending) context!.Entry(log).State = EntityState.Detached;
        _pending.Clear();
        _added.Clear();
    }

    /// <summary>主キーの値（複合キーは「,」で連結）。</summary>
    private static string KeyText(EntityEntry entry) =>
        string.Join(",", entry.Properties.Where(p => p.Metadata.IsPrimaryKey()).Select(p => p.CurrentValue));
}
