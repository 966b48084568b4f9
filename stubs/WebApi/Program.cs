/*
 * Stand-in for the outside web API the program calls through aggregation_base_url (card and sheet
 * reading, licence server, subscription portal, manual link, mail relay) and for the release feed
 * (update_feed_url), plus an SMTP server, all in one process on 127.0.0.1. Nothing is canned:
 * scans are read by tesseract-ocr (CardReader), text scans by CSV mapping and kakasi (TextScan),
 * mail from the relay and from SMTP lands as .eml in the mailbox folder (Mailbox). The licence
 * server refuses every key and the portal finds no paid subscription.
 *
 * dotnet run --project stubs/WebApi -- --port 5080 [--smtp-port 2525 --smtp-user U --smtp-password P]
 *     [--mailbox /tmp/aicrm-mailbox] [--mail-from relay@example.jp] [--release-version 1.2.3] [--scan-limit 100]
 */
using System.Net;
using System.Text.Json;
using AI_CRM.Stubs.WebApi;

var builder = WebApplication.CreateBuilder(args);
var config = builder.Configuration;
builder.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Loopback, config.GetValue("port", 5080)));
var app = builder.Build();

var mailbox = new Mailbox(config["mailbox"] ?? Path.Combine(Path.GetTempPath(), "aicrm-mailbox"), config["mail-from"]);
var quota = new ScanQuota(config.GetValue("scan-limit", 100));
var release = config["release-version"];

// 呼び出し元: ライセンスキー（Bearer）か端末 ID（X-Device-Id）。どちらも無ければ null。
static string? Caller(HttpRequest r)
{
    var auth = r.Headers.Authorization.ToString();
    if (auth.StartsWith("Bearer ", StringComparison.Ordinal) && auth.Length > 7) return auth;
    var device = r.Headers["X-Device-Id"].ToString();
    return device.Length > 0 ? "device " + device : null;
}
static IResult Error(int status, string error, string? message = null) =>
    Results.Json(new { statusCode = status, error, message }, statusCode: status);
string BaseUrl(HttpRequest r) => $"{r.Scheme}://{r.Host}";

// 読み取り（画像・テキスト）
app.MapPost("/v1/scan", (HttpRequest r, JsonElement body) =>
    Caller(r) is { } who ? quota.RunAsync(who, r.Headers["Idempotency-Key"].ToString(), true, () => CardReader.ScanAsync(body)) : Task.FromResult(Error(401, "unauthorized")));
app.MapPost("/v1/scan-text", (HttpRequest r, JsonElement body) =>
    Caller(r) is { } who ? quota.RunAsync(who, "", false, () => TextScan.RunAsync(body)) : Task.FromResult(Error(401, "unauthorized")));

// ライセンスサーバー: 登録されたキーは無く、どのキーも失効・どのアドレスにもライセンスは無い。
app.MapPost("/v1/license/heartbeat", () => Results.Json(new { valid = false, state = "revoked", plan = (string?)null }));
app.MapPost("/billing/license/request-code", () => Error(404, "license_not_found", "このメールアドレスのライセンスはありません。"));
app.MapPost("/billing/license/redeem-code", () => Error(404, "license_not_found", "このメールアドレスのライセンスはありません。"));
// 請求ポータル: 支払い中のサブスクリプションは無い。
app.MapPost("/billing/portal", () => Error(402, "no_active_subscription", "お支払い中のサブスクリプションがありません。"));

// マニュアル: 自分で配るページの URL を返す。
app.MapPost("/v1/manual/link", (HttpRequest r) =>
    Caller(r) is null ? Error(403, "forbidden") : Results.Json(new { url = BaseUrl(r) + "/manual" }));
app.MapGet("/manual", () => Results.Content(
    "<!DOCTYPE html><html lang=\"ja\"><meta charset=\"utf-8\"><title>操作マニュアル</title>"
    + "<h1>操作マニュアル</h1><p>このページは試用環境の代理サーバーが配っています。</p></html>", "text/html; charset=utf-8"));

// メール中継
app.MapGet("/v1/mail/status", (HttpRequest r) => Caller(r) is null ? Error(401, "unauthorized")
    : Results.Json(new { configured = mailbox.From is not null, fromAddress = mailbox.From }));
app.MapGet("/v1/mail/suppressions", (HttpRequest r) => Caller(r) is null ? Error(401, "unauthorized")
    : Results.Json(new { suppressions = mailbox.Suppressions() }));
app.MapPost("/v1/mail/send", (HttpRequest r, RelayMail mail) => Caller(r) is null ? Error(401, "unauthorized")
    : mailbox.Relay(mail) is var (id, error) && error is null ? Results.Json(new { messageId = id }) : Error(422, error!));

// リリース情報（コマンドラインの版を最新として答える）
app.MapGet("/releases/latest", (HttpRequest r) => release is null ? Error(404, "no_release") : Results.Json(new
{
    tag_name = "v" + release,
    name = "v" + release,
    body = $"## v{release}\n\n- 版 {release} のリリースです。",
    html_url = $"{BaseUrl(r)}/releases/v{release}",
    assets = new[] { "win-x64.zip", "mac-arm64.dmg", "linux-x64.tar.gz" }
        .Select(s => new { name = $"app-{release}-{s}", browser_download_url = $"{BaseUrl(r)}/releases/v{release}/app-{release}-{s}" }),
}));
app.MapGet("/releases/{tag}/{**file}", (string tag, string? file) => "v" + release != tag ? Results.NotFound()
    : Results.Content($"<!DOCTYPE html><html lang=\"ja\"><meta charset=\"utf-8\"><h1>{tag}</h1><p>{file}</p></html>", "text/html; charset=utf-8"));

if (config.GetValue<int?>("smtp-port") is int smtpPort)
    _ = mailbox.RunSmtpAsync(smtpPort, config["smtp-user"], config["smtp-password"], app.Lifetime.ApplicationStopping);
app.Run();
