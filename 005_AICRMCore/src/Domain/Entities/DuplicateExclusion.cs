/*
 * A pair of customers marked "not the same person", so duplicate detection skips them. The pair
 * is stored with the smaller id first; Normalize gives that order.
 */
namespace AI_CRM.Core.Domain.Entities;

/// <summary>重複候補から外したお客様の組（CustomerIdLow &lt; CustomerIdHigh で一意）。</summary>
public class DuplicateExclusion
{
    public int Id { get; set; }
    public int CustomerIdLow { get; set; }
    public int CustomerIdHigh { get; set; }
    public DateTime CreatedAt { get; set; }

    /// <summary>2 つの ID を (小さい方, 大きい方) に並べる。</summary>
    public static (int, int) Normalize(int a, int b) => a <= b ? (a, b) : (b, a);
}
