/*
 * Positional records of per-run counts; both sync results also carry error message lists.
 */
using AI_CRM.Core.Domain.Entities;

namespace AI_CRM.Core.Interfaces;

public record AppleSyncResult(int Added, int Updated, int Failed, List<string> Errors);
public record GoogleSyncResult(int Added, int Updated, int Failed, List<string> Errors);
public record KanaBackfillResult(int Updated, int Skipped, int Failed);
