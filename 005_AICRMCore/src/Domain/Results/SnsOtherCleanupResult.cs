/*
 * Immutable counts of customers, moved and discarded entries, and memos updated.
 */
namespace AI_CRM.Core.Domain.Results;

public sealed record SnsOtherCleanupResult(
    int CustomerCount,
    int MovedCount,
    int DiscardedCount,
    int MemoUpdatedCustomerCount);
