/*
 * The mobile inbox jobs through the registered classes: a phone is connected through the
 * handshake, and its captures are swept into customers, rejected and purged, or held for an
 * unsupported schema. Then the rules those jobs rest on: how an inbox JSON file is read and how a
 * captured image's header is judged.
 */
using System.Text;
using AI_CRM.Core.Domain.Enums;
using AI_CRM.Core.Interfaces.MobileInbox;
using AI_CRM.Core.MobileInbox;
using AI_CRM.Core.MobileInbox.Validation;
using AI_CRM.Core.MobileInbox.Verification;
using AI_CRM.Core.Services;
using AI_CRM.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace AI_CRM.Tests.MobileInbox;

/// <summary>
/// Each test gets a new harness and a new device id. InitializeAsync migrates the database and
/// binds the device before any test body runs.
/// </summary>
public sealed class MobileInboxTests : IAsyncLifetime
{
    private readonly InboxHarness _inbox = new();
    private readonly string _device = MobileIdentifier.NewUuidV7();

    public async ValueTask InitializeAsync()
    {
        await _inbox.MigrateAsync();
        // waiting → the PC answers → the phone binds itself to that PC.
        _inbox.PhoneWritesHandshake(_device, "waiting", 1);
        // The PC answers the waiting handshake by rewriting handshake.json in the device folder.
        var outcome = await _inbox.Services.GetRequiredService<IMobileHandshakeService>().RespondToWaitingDevicesAsync(default);
        var answer = _inbox.ReadJson(Path.Combine(_inbox.DeviceFolder(_device), "handshake.json"));
        var pcUuid = _inbox.Services.GetRequiredService<IPcIdentityService>().PcUuid;
        // A single waiting device gives the outcome (1, 0).
        Assert.Equal(new HandshakeSweepOutcome(1, 0), outcome);
        // The answer carries the state pc_responded and this PC's identity.
        Assert.Equal("pc_responded", answer.GetProperty("state").GetString());
        Assert.Equal(pcUuid, answer.GetProperty("pcUuid").GetString());
        // The phone confirms the binding by writing bound with the PC's uuid and a revision one
        // above the PC's answer.
        _inbox.PhoneWritesHandshake(_device, "bound", answer.GetProperty("revision").GetInt32() + 1, pcUuid);
    }

    public ValueTask DisposeAsync() => _inbox.DisposeAsync();

    [Fact]
    public async Task Capture_is_verified_over_two_sweeps_and_imported_as_a_customer_with_its_card()
    {
        var captureId = _inbox.PhoneWritesCapture(_device);

        // The first sweep only notes the file sizes, so the capture waits for them to stay stable.
        var first = await SweepAsync();
        Assert.Equal(1, first.PendingByReason[NotYetReason.AwaitingSizeStability]);
        // Moving the clock forward 5 s lets the second sweep treat the files as stable without a
        // real wait.
        _inbox.Clock.Offset = TimeSpan.FromSeconds(5);
        var second = await SweepAsync();

        // The capture is received, imported and cleared from pending, all in the second sweep.
        Assert.Equal((1, 1, 1), (second.ReceivedCount, second.ImportedCount, second.PendingPurgedCount));
        // Exactly one scan request was sent, keyed by the capture id.
        Assert.Equal([captureId], _inbox.ScanServer.IdempotencyKeys);
        using var scope = _inbox.Services.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<AppDbContext>();
        var customer = await db.Customers.Include(c => c.BusinessCards).Include(c => c.EmailAddresses).SingleAsync();
        // The card fields become the customer's names, company and email. The phone's note hint
        // goes into Memo.
        Assert.Equal(("山田", "えにし商事", "taro@example.jp", "展示会で名刺交換"),
            (customer.LastName, customer.Company, customer.EmailAddresses.Single().Value, customer.Memo));
        var card = Assert.Single(customer.BusinessCards);
        Assert.Equal(captureId, card.MobileImportCaptureId);
        // The stored ImagePath resolves to a file that really exists on disk.
        Assert.True(File.Exists(BusinessCardImagePaths.ResolvePath(card.ImagePath)));
        Assert.Equal(MobileImportJobStatus.Imported, (await db.MobileImportJobs.SingleAsync()).Status);
        Assert.Empty(Directory.GetFiles(Path.Combine(_inbox.DeviceFolder(_device), "pending")));
        var status = _inbox.ReadJson(Path.Combine(_inbox.DeviceFolder(_device), "status", captureId + ".json"));
        // The PC writes the final status and marks itself as the writer.
        Assert.Equal(("imported", "pc"), (status.GetProperty("status").GetString(), status.GetProperty("updatedBy").GetString()));
        // Publishing what the PC already wrote counts as done, not as a refusal.
        var store = _inbox.Services.GetRequiredService<ICaptureStatusStore>();
        // Publishing imported a second time finds the file already at that status and reports
        // AlreadyAtOrAhead.
        Assert.Equal(CaptureStatusWriteResult.AlreadyAtOrAhead,
            store.Publish(new CaptureStatusPublishRequest(_device, captureId, MobileCaptureStatus.Imported)).Result);
    }

    [Fact]
    public async Task Capture_with_a_tampered_hash_is_rejected_and_purged()
    {
        // A hash of 64 'A' characters never matches the image, so the check fails.
        var captureId = _inbox.PhoneWritesCapture(_device, sha256: new string('A', 64));

        var report = await SweepAsync();

        Assert.Equal(1, report.RejectedCount);
        var status = _inbox.ReadJson(Path.Combine(_inbox.DeviceFolder(_device), "status", captureId + ".json"));
        Assert.Equal("rejected", status.GetProperty("status").GetString());
        // A rejected status always comes with a non-empty message for the phone.
        Assert.False(string.IsNullOrEmpty(status.GetProperty("message").GetString()));
        // The sidecar is deleted from pending when the capture is rejected.
        Assert.False(File.Exists(Path.Combine(_inbox.DeviceFolder(_device), "pending", captureId + ".json")));
    }

    [Fact]
    public async Task Capture_of_an_unsupported_schema_is_held()
    {
        // Schema version 2 is not read, so the capture is held, not rejected.
        var captureId = _inbox.PhoneWritesCapture(_device, schemaVersion: 2);

        var report = await SweepAsync();

        Assert.Equal(1, report.UnsupportedSchemaCount);
        var status = _inbox.ReadJson(Path.Combine(_inbox.DeviceFolder(_device), "status", captureId + ".json"));
        // The hold is marked retryable, the job row is stored as UnsupportedSchema, and the
        // sidecar stays in pending.
        Assert.Equal(("unsupported_schema", true), (status.GetProperty("status").GetString(), status.GetProperty("retryable").GetBoolean()));
        using var scope = _inbox.Services.CreateScope();
        Assert.Equal(MobileImportJobStatus.UnsupportedSchema,
            (await scope.ServiceProvider.GetRequiredService<AppDbContext>().MobileImportJobs.SingleAsync()).Status);
        Assert.True(File.Exists(Path.Combine(_inbox.DeviceFolder(_device), "pending", captureId + ".json")));
    }

    /// <summary>
    /// Four cases: truncated JSON, an array at the root, nine levels of nesting, and a byte-order
    /// mark before a valid object. Only the last one is accepted.
    /// </summary>
    [Theory]
    [InlineData("{\"schemaVersion\":1,\"capt", RejectReason.JsonMalformed)] // half-synced: read again later
    [InlineData("[1]", RejectReason.JsonMalformed)]
    [InlineData("{\"a\":[[[[[[[[1]]]]]]]]}", RejectReason.JsonTooDeep)]
    [InlineData("\uFEFF{\"a\":1}", null)]
    public void Inbox_json_is_read_within_its_limits(string json, RejectReason? expected)
    {
        var outcome = SidecarJsonReader.Read(Encoding.UTF8.GetBytes(json));

        // Any outcome that is not Rejected turns into null here, which is what the accepted case
        // expects.
        Assert.Equal(expected, (outcome as JsonReadOutcome.Rejected)?.Reason);
    }

    [Fact]
    public void Image_header_gives_the_size_or_the_reason_it_is_refused()
    {
        using var bitmap = new SkiaSharp.SKBitmap(300, 200);
        var jpeg = SkiaSharp.SKImage.FromBitmap(bitmap).Encode(SkiaSharp.SKEncodedImageFormat.Jpeg, 80).ToArray();
        // The search starts after the two-byte start marker. The range stops one byte early, so i
        // + 1 stays inside the array. The first FF C0 pair is taken as the frame header.
        var sof = Enumerable.Range(2, jpeg.Length - 3).First(i => jpeg[i] == 0xFF && jpeg[i + 1] == 0xC0);
        var tooWide = (byte[])jpeg.Clone();
        // In the frame header, the height sits at offsets 5 and 6 and the width at offsets 7 and
        // 8. The width 300 is 0x012C, so setting its high byte gives 0x0F2C.
        tooWide[sof + 7] = 0x0F; // width 0x0F2C = 3884 px

        var accepted = ImageContentValidator.Inspect(jpeg);
        // The untouched image is accepted, and its size is read from the header as 300×200.
        Assert.Equal((true, 300, 200), (accepted.IsAccepted, accepted.Width, accepted.Height));
        Assert.Equal(RejectReason.ImageDimensionExceeded, ImageContentValidator.Inspect(tooWide).Reason);
        // Four bytes without the JPEG start marker are refused as not JPEG.
        Assert.Equal(RejectReason.ImageFormatNotJpeg, ImageContentValidator.Inspect(new byte[] { 0x89, 0x50, 0x4E, 0x47 }).Reason);
    }

    private async Task<SweepReport> SweepAsync()
    {
        // One scope per sweep, as the background task runs it.
        using var scope = _inbox.Services.CreateScope();
        return await scope.ServiceProvider.GetRequiredService<IMobileInboxSweepService>().SweepOnceAsync();
    }
}
