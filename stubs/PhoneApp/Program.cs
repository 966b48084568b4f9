/*
 * Stand-in for the phone app of the mobile inbox: writes one capture into an inbox folder as the
 * phone does. The device first pairs: it writes devices/<deviceUuid>/handshake.json with state
 * "waiting" (revision 1) and waits until the PC has answered "pc_responded", then writes state
 * "bound" with boundPcUuid = the answering pcUuid (revision +1, the PC's fields kept). A device
 * already bound skips this. Then come the images (pending/<captureId>-front.jpg, -back.jpg), the
 * sidecar pending/<captureId>.json listing each side's file, sha256 and bytes, and last
 * status/<captureId>.json with status "uploaded", revision 1, updatedBy "mobile". Ids are
 * lowercase UUIDv7; the device id is kept in <LocalApplicationData>/AI-CRM-PhoneApp/device-id,
 * as a phone keeps its own.
 * Usage: dotnet run --project stubs/PhoneApp -- <inbox folder> <front.jpg> [back.jpg]
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using AI_CRM.Core.MobileInbox;
using AI_CRM.Core.MobileInbox.Validation;

if (args.Length is < 2 or > 3)
{
    Console.Error.WriteLine("使い方: PhoneApp <受信箱フォルダ> <表面.jpg> [裏面.jpg]");
    return 2;
}

var inbox = Path.GetFullPath(args[0]);
var idFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AI-CRM-PhoneApp", "device-id");
if (!File.Exists(idFile))
{
    Directory.CreateDirectory(Path.GetDirectoryName(idFile)!);
    File.WriteAllText(idFile, MobileIdentifier.NewUuidV7());
}
var deviceUuid = File.ReadAllText(idFile).Trim();
var now = DateTimeOffset.UtcNow.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss'Z'");

// Pairing: waiting → (the PC answers pc_responded) → bound.
var handshakePath = MobileInboxLayout.HandshakeFile(inbox, deviceUuid);
if (!File.Exists(handshakePath))
{
    Directory.CreateDirectory(Path.GetDirectoryName(handshakePath)!);
    WriteJson(handshakePath, new JsonObject
    {
        ["deviceUuid"] = deviceUuid, ["deviceName"] = "PhoneApp", ["createdAt"] = now, ["state"] = "waiting", ["revision"] = 1,
    });
    Console.WriteLine($"端末 {deviceUuid} の handshake を書きました。PC の応答を待っています…");
}
var deadline = DateTime.UtcNow.AddMinutes(10);
while (true)
{
    JsonObject? handshake = null;
    try { handshake = JsonNode.Parse(File.ReadAllBytes(handshakePath)) as JsonObject; }
    catch (JsonException) { }   // the PC may be rewriting it; read again on the next turn
    var state = (string?)handshake?["state"];
    if (state == "bound") break;
    if (state == "pc_responded")
    {
        handshake!["state"] = "bound";
        handshake["boundPcUuid"] = (string?)handshake["pcUuid"];
        handshake["revision"] = (long)handshake["revision"]! + 1;
        WriteJson(handshakePath, handshake);
        Console.WriteLine($"PC {(string?)handshake["pcName"]} ({(string?)handshake["pcUuid"]}) と紐付けました。");
        break;
    }
    if (DateTime.UtcNow > deadline)
    {
        Console.Error.WriteLine("PC の応答がありません。プログラムを起動し、受信箱フォルダにこのフォルダを設定してからやり直してください。");
        return 1;
    }
    Thread.Sleep(2000);
}

// The capture: images, then the sidecar, then the status file (the PC needs both of the last two).
var captureId = MobileIdentifier.NewUuidV7();
var pending = MobileInboxLayout.PendingFolder(inbox, deviceUuid);
Directory.CreateDirectory(pending);
var sides = new JsonArray();
string[] sideNames = ["front", "back"];
for (var i = 1; i < args.Length; i++)
{
    var bytes = File.ReadAllBytes(args[i]);
    var file = $"{captureId}-{sideNames[i - 1]}.jpg";
    File.WriteAllBytes(Path.Combine(pending, file), bytes);
    sides.Add(new JsonObject
    {
        ["side"] = sideNames[i - 1], ["sequence"] = i - 1, ["file"] = file,
        ["sha256"] = Convert.ToHexStringLower(SHA256.HashData(bytes)), ["bytes"] = bytes.Length, ["mediaType"] = "image/jpeg",
    });
}
WriteJson(Path.Combine(pending, captureId + ".json"), new JsonObject
{
    ["schemaVersion"] = 1, ["captureId"] = captureId, ["capturedAt"] = now,
    ["device"] = new JsonObject { ["id"] = deviceUuid, ["name"] = "PhoneApp" }, ["sides"] = sides,
});
var statusPath = MobileInboxLayout.StatusFile(inbox, deviceUuid, captureId);
Directory.CreateDirectory(Path.GetDirectoryName(statusPath)!);
WriteJson(statusPath, new JsonObject
{
    ["schemaVersion"] = 1, ["captureId"] = captureId, ["status"] = "uploaded", ["revision"] = 1, ["updatedBy"] = "mobile",
});
Console.WriteLine($"キャプチャ {captureId} を書きました: {pending}");
return 0;

static void WriteJson(string path, JsonNode node) => File.WriteAllText(path, node.ToJsonString());
