/*
 * Failures of a card scan that callers handle apart from the others: the monthly scan limit, a
 * scan with the same key still running on the server, and a front and back that could not be read
 * as one person (the caller then reads each side alone).
 */
namespace AI_CRM.Core.Exceptions;

/// <summary>今月の読み取り上限に達した。</summary>
public sealed class ScanLimitReachedException(string message, int? limit) : Exception(message)
{
    /// <summary>サーバーが示した上限。読めなければ null。</summary>
    public int? Limit { get; } = limit;
}

/// <summary>同じキーの読み取りがサーバーで処理中。</summary>
public sealed class ScanInProgressException(string message, TimeSpan? retryAfter) : Exception(message)
{
    /// <summary>再送までの待ち時間（Retry-After）。</summary>
    public TimeSpan? RetryAfter { get; } = retryAfter;
}

/// <summary>表と裏を 1 人分として読み取れなかった。</summary>
public sealed class BothSidesNotMergedException(string message, Exception innerException)
    : Exception(message, innerException);
