/*
 * The program's own DI registration (AddAiCrmCore and the platform services) over a real SQLite
 * file in a temporary folder, with three stand-ins: settings kept in memory, a clock the test can
 * move forward, and the card-reading server answered by an HTTP handler. The Phone* helpers write
 * handshake, sidecar, image and status files into the inbox the way the phone app writes them.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using AI_CRM.Core.Interfaces;
using AI_CRM.Core.MobileInbox.Validation;
using AI_CRM.Core.Services;
using AI_CRM.Data;
using AI_CRM.Services;
using AI_CRM.Services.Platform;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using SkiaSharp;

namespace AI_CRM.Tests.MobileInbox;

/// <summary>
/// Builds one service provider per instance over its own temporary folder. DisposeAsync disposes
/// the provider, clears the SQLite pools and then deletes the folder, in that order, so no open
/// connection holds the file.
/// </summary>
internal sealed class InboxHarness : IAsyncDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("aicrm-inbox-").FullName;

    /// <summary>
    /// The two environment variables are set before anything is registered or built. They apply to
    /// the whole process, not only to this instance.
    /// </summary>
    public InboxHarness()
    {
        // App data and card images go under the temporary folder.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(_dir, "config"));
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(_dir, "data"));
        Inbox = Path.Combine(_dir, "inbox");
        // The inbox path is stored with surrounding spaces and quotes. The sweeps in
        // MobileInboxTests still find the inbox, so the code that reads the setting accepts this
        // form.
        Settings.Set("mobile_inbox_path", $"  \"{Inbox}\" ");
        Settings.Set("aggregation_base_url", "http://scan.test");

        var services = new ServiceCollection();
        // The registrations after this line replace the matching ones made here, because the
        // provider resolves the last registration for a service type.
        services.AddAiCrmCore(Path.Combine(_dir, "aicrm.db")).AddPlatformServices();
        // Settings, Clock and ScanServer already exist at this point because property initialisers
        // run before the constructor body.
        services.AddSingleton<ISecureSettingsService>(Settings);
        services.AddSingleton<TimeProvider>(Clock);
        // Every request the card-scan client sends goes to the in-process ScanServer instead of
        // the network.
        services.AddHttpClient<ICardScanService, CardScanService>().ConfigurePrimaryHttpMessageHandler(() => ScanServer);
        Services = services.BuildServiceProvider();
    }

    public string Inbox { get; }
    public TestSettings Settings { get; } = new();
    public TestClock Clock { get; } = new();
    public ScanServer ScanServer { get; } = new();
    public ServiceProvider Services { get; }

    /// <summary>
    /// AppDbContext is resolved from a scope of its own, because the context is a scoped service.
    /// </summary>
    public async Task MigrateAsync()
    {
        using var scope = Services.CreateScope();
        await scope.ServiceProvider.GetRequiredService<AppDbContext>().Database.MigrateAsync();
    }

    /// <summary>
    /// Each phone writes under devices/&lt;device uuid&gt;/ in the inbox.
    /// </summary>
    public string DeviceFolder(string deviceUuid) => Path.Combine(Inbox, "devices", deviceUuid);

    /// <summary>
    /// Anonymous property names serialise as written, so the JSON keys are camelCase. A missing
    /// boundPcUuid is written as null.
    /// </summary>
    public void PhoneWritesHandshake(string deviceUuid, string state, int revision, string? boundPcUuid = null) =>
        Write(Path.Combine(DeviceFolder(deviceUuid), "handshake.json"), JsonSerializer.Serialize(new
        {
            deviceUuid, deviceName = "Pixel 9", createdAt = "2026-07-26T00:00:00Z", state, revision, boundPcUuid,
        }));

    /// <summary>Writes a one-sided capture: image, sidecar, then the "uploaded" status.</summary>
    public string PhoneWritesCapture(string deviceUuid, int schemaVersion = 1, string? sha256 = null)
    {
        // The capture id names both the sidecar file and the status file.
        var captureId = MobileIdentifier.NewUuidV7();
        var jpeg = Jpeg();
        var pending = Path.Combine(DeviceFolder(deviceUuid), "pending");
        // The image name is fixed, so one device folder holds one capture at a time.
        Write(Path.Combine(pending, "front.jpg"), jpeg);
        // Unless a hash is passed, the sidecar carries the real lowercase hex SHA-256 of the
        // image. Passing any other value makes the hash check fail.
        Write(Path.Combine(pending, captureId + ".json"), JsonSerializer.Serialize(new
        {
            schemaVersion, captureId, capturedAt = "2026-07-26T01:02:03Z",
            device = new { id = deviceUuid, name = "Pixel 9", platform = "android" },
            sides = new[] { new { side = "front", sequence = 0, file = "front.jpg", sha256 = sha256 ?? Convert.ToHexStringLower(SHA256.HashData(jpeg)), bytes = jpeg.Length } },
            hints = new { meetingDate = "2026-07-25", note = "展示会で名刺交換", tags = new[] { "展示会" } },
        }));
        // The status file is written last at revision 1, after the image and sidecar are in place.
        Write(Path.Combine(DeviceFolder(deviceUuid), "status", captureId + ".json"),
            $$"""{"schemaVersion":1,"captureId":"{{captureId}}","status":"uploaded","revision":1,"updatedBy":"mobile"}""");
        return captureId;
    }

    /// <summary>
    /// The whole file is read into memory, and the JSON root is returned for property checks.
    /// </summary>
    public JsonElement ReadJson(string path) => JsonDocument.Parse(File.ReadAllBytes(path)).RootElement;

    public async ValueTask DisposeAsync()
    {
        await Services.DisposeAsync();
        SqliteConnection.ClearAllPools();
        // A folder that cannot be deleted is left behind, so cleanup never fails a test.
        try { Directory.Delete(_dir, recursive: true); } catch (IOException) { }
    }

    private static void Write(string path, string text) => Write(path, Encoding.UTF8.GetBytes(text));

    private static void Write(string path, byte[] bytes)
    {
        // Missing parent folders are created first, so the Phone* helpers can write into a fresh
        // inbox.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, bytes);
    }

    /// <summary>
    /// Encodes a blank white 640×380 image as a JPEG at quality 90.
    /// </summary>
    private static byte[] Jpeg()
    {
        using var bitmap = new SKBitmap(640, 380);
        bitmap.Erase(SKColors.White);
        using var image = SKImage.FromBitmap(bitmap);
        return image.Encode(SKEncodedImageFormat.Jpeg, 90).ToArray();
    }
}

/// <summary>
/// Keeps settings in memory. A missing key reads as null.
/// </summary>
internal sealed class TestSettings : ISecureSettingsService
{
    /// <summary>
    /// A concurrent dictionary, so reads and writes from different threads are safe.
    /// </summary>
    private readonly ConcurrentDictionary<string, string> _values = new();

    public string? Get(string key) => _values.TryGetValue(key, out var value) ? value : null;

    public void Set(string key, string value)
    {
        // An empty value deletes the key, so a later Get returns null instead of an empty string.
        if (value.Length == 0) _values.TryRemove(key, out _);
        else _values[key] = value;
    }
}

/// <summary>
/// Runs at the real time shifted by Offset, so a test can jump the clock forward without waiting.
/// </summary>
internal sealed class TestClock : TimeProvider
{
    public TimeSpan Offset { get; set; }

    public override DateTimeOffset GetUtcNow() => base.GetUtcNow() + Offset;
}

/// <summary>Answers /v1/scan with one read card and records the idempotency keys it was sent.</summary>
internal sealed class ScanServer : HttpMessageHandler
{
    /// <summary>
    /// Records the Idempotency-Key header of each request in order, or null for a request without
    /// one.
    /// </summary>
    public ConcurrentQueue<string?> IdempotencyKeys { get; } = new();

    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        // Single throws if the header appears more than once.
        IdempotencyKeys.Enqueue(request.Headers.TryGetValues("Idempotency-Key", out var keys) ? keys.Single() : null);
        // The card is serialised to a string and then wrapped as the text field of the reply, so
        // the client has to parse JSON nested inside JSON.
        var card = JsonSerializer.Serialize(new
        {
            lastName = "山田", firstName = "太郎", company = "えにし商事", title = "営業部長",
            emails = new[] { "taro@example.jp" }, phones = new[] { "03-1234-5678" },
        });
        return Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK)
        {
            Content = new StringContent(JsonSerializer.Serialize(new { text = card }), Encoding.UTF8, "application/json"),
        });
    }
}
