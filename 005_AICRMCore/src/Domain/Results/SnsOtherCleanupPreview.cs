/*
 * Preview grouping entries per customer into move-to-memo and discard lists; totals are re-summed
 * on every read.
 */
namespace AI_CRM.Core.Domain.Results;

public sealed record SnsOtherCleanupPreview(
    IReadOnlyList<SnsOtherCleanupCustomerPlan> Customers,
    int KeptCount)
{
    public int MoveCount => Customers.Sum(c => c.MoveToMemo.Count);

    public int DiscardCount => Customers.Sum(c => c.Discard.Count);

    /// <summary>
    /// True for any customer plan, even one whose two lists are both empty.
    /// </summary>
    public bool HasTargets => Customers.Count > 0;
}

public sealed record SnsOtherCleanupCustomerPlan(
    int CustomerId,
    string DisplayName,
    IReadOnlyList<SnsOtherCleanupEntry> MoveToMemo,
    IReadOnlyList<SnsOtherCleanupEntry> Discard);

public sealed record SnsOtherCleanupEntry(
    int SnsAccountId,
    string Value);
