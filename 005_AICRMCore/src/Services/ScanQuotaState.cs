/*
 * Holds the latest scan-quota figures behind one lock, so readers never see a half-applied update.
 * Each Update replaces all three values together, stamps the time in UTC and then raises Changed.
 */
using AI_CRM.Core.Interfaces;

namespace AI_CRM.Core.Services;

/// <summary>
/// 今の枠残量の共有状態。
/// 残量・上限・使用数を保持し、更新のたびに購読者へ通知する。
/// apiKey は持たない。
/// </summary>
public sealed class ScanQuotaState : IScanQuotaState
{
    private readonly object _gate = new();

    private int? _remaining;
    private int? _limit;
    private int? _count;
    private DateTime? _updatedUtc;

    public int? Remaining { get { lock (_gate) return _remaining; } }
    public int? Limit { get { lock (_gate) return _limit; } }
    public int? Count { get { lock (_gate) return _count; } }
    public DateTime? UpdatedUtc { get { lock (_gate) return _updatedUtc; } }

    public event EventHandler? Changed;

    public void Update(int? remaining, int? limit, int? count)
    {
        lock (_gate)
        {
            // Null values are stored as given, so an update can clear a figure that was known
            // before.
            _remaining = remaining;
            _limit = limit;
            _count = count;
            _updatedUtc = DateTime.UtcNow;
        }

        // 別スレッドから呼ばれる可能性があるため、UI スレッドへの切り替えは購読側に任せる
        Changed?.Invoke(this, EventArgs.Empty);
    }
}
