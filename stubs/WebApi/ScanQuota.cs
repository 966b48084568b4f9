/*
 * Monthly read quota and idempotency of the stand-in's reading endpoints. Each caller (licence key
 * or device id) may read scan-limit images a month; past that the answer is 402 with the "scan"
 * object. A request carrying an Idempotency-Key that is still being read answers 409 with
 * Retry-After; one already answered gets the same answer again without counting twice. Every
 * success answers {"text": JSON of the result, "scan": {remaining, limit, count}}.
 */
using System.Text.Encodings.Web;
using System.Text.Json;

namespace AI_CRM.Stubs.WebApi;

/// <summary>読み取りの失敗（状態コードとエラーコード）。</summary>
public sealed class ScanError(int status, string code, string? message = null) : Exception(message ?? code)
{
    public int Status { get; } = status;
    public string Code { get; } = code;
    public string? UserMessage { get; } = message;
}

public sealed class ScanQuota(int limit)
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
    private readonly Dictionary<string, int> _counts = [];
    /// <summary>冪等キー → 応答本文（処理中は null）。</summary>
    private readonly Dictionary<string, string?> _answers = [];

    /// <summary>read を実行して答える。counts が false（テキストの読み取り）なら数えず、上限でも止めない。</summary>
    public async Task<IResult> RunAsync(string caller, string idempotencyKey, bool counts, Func<Task<object>> read)
    {
        var key = idempotencyKey.Length > 0 ? caller + "\n" + idempotencyKey : null;
        if (key is not null)
            lock (_answers)
            {
                if (_answers.TryGetValue(key, out var previous))
                {
                    if (previous is not null) return Results.Content(previous, "application/json");
                    return new Conflict();
                }
                _answers[key] = null;
            }

        var month = caller + "\n" + DateTime.UtcNow.ToString("yyyyMM");
        try
        {
            lock (_counts)
                if (counts && _counts.GetValueOrDefault(month) >= limit)
                    throw new ScanError(402, "scan_limit_reached");
            var result = await read();
            int count;
            lock (_counts) count = _counts[month] = _counts.GetValueOrDefault(month) + (counts ? 1 : 0);
            var body = JsonSerializer.Serialize(new
            {
                text = JsonSerializer.Serialize(result, Json),
                scan = new { remaining = Math.Max(limit - count, 0), limit, count },
            });
            if (key is not null) lock (_answers) _answers[key] = body;
            return Results.Content(body, "application/json");
        }
        catch (ScanError e)
        {
            if (key is not null) lock (_answers) _answers.Remove(key);
            int count;
            lock (_counts) count = _counts.GetValueOrDefault(month);
            return Results.Json(new { statusCode = e.Status, error = e.Code, message = e.UserMessage, scan = new { remaining = Math.Max(limit - count, 0), limit, count } },
                statusCode: e.Status);
        }
    }

    /// <summary>同じキーが処理中: 409 と Retry-After（秒）。</summary>
    private sealed class Conflict : IResult
    {
        public Task ExecuteAsync(HttpContext context)
        {
            context.Response.Headers.RetryAfter = "3";
            return Results.Json(new { statusCode = 409, error = "in_progress" }, statusCode: 409).ExecuteAsync(context);
        }
    }
}
