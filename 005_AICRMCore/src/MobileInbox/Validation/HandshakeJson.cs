/*
 * Parses a phone's handshake JSON into a HandshakeDocument and builds the desktop's reply from
 * that document. Read first sends the bytes through SidecarJsonReader, then checks deviceUuid
 * against the expected device, revision and any boundPcUuid, and records property names outside
 * the known set. When such names exist, a cloned root is kept on the model. ComposePcResponse
 * rewrites the known fields with the PC details and copies those unknown properties back out from
 * the cloned root.
 */
using System.Buffers;
using System.Text.Json;
using AI_CRM.Core.MobileInbox.Documents;

namespace AI_CRM.Core.MobileInbox.Validation;

/// <summary>
/// ハンドシェイク文書の JSON 読み書き。
/// <see cref="CaptureStatusJson"/> と同じ方針：モバイル側必須フィールド
/// （deviceUuid・revision）を検証し、<c>boundPcUuid</c> があればその形式も検証する。
/// 未知プロパティはラウンドトリップ用に保持する
/// （保持しないと PC 応答時に拡張が失われる）。
/// 表示用の文字列（deviceName・pcName・cloudAccountHint）は 200 UTF-16 単位で切り詰める。
/// </summary>
public static class HandshakeJson
{
    private const string StateWaiting = "waiting";
    private const string StatePcResponded = "pc_responded";
    private const string StateBound = "bound";

    /// <summary>状態の JSON 語からの対応。範囲外は false。</summary>
    public static bool TryParseState(string wire, out HandshakeState state)
    {
        // The match is exact and case-sensitive, so "Waiting" or a null wire fails and leaves
        // state at its default.
        switch (wire)
        {
            case StateWaiting:
                state = HandshakeState.Waiting;
                return true;
            case StatePcResponded:
                state = HandshakeState.PcResponded;
                return true;
            case StateBound:
                state = HandshakeState.Bound;
                return true;
            default:
                state = default;
                return false;
        }
    }

    /// <summary>
    /// 状態の JSON 語（PC 応答の組み立てで使う）。
    /// </summary>
    public static string ToWire(HandshakeState state) => state switch
    {
        HandshakeState.Waiting => StateWaiting,
        HandshakeState.PcResponded => StatePcResponded,
        HandshakeState.Bound => StateBound,
        _ => throw new ArgumentOutOfRangeException(nameof(state), state, "ワイヤ表現が未定義"),
    };

    /// <summary>
    /// UTF-8 の JSON バイト列を読み取る。
    /// <paramref name="expectedDeviceUuid"/> は期待する端末の UUID（文書の deviceUuid と一致しなければ拒否）。
    /// </summary>
    public static HandshakeOutcome Read(ReadOnlySpan<byte> utf8Json, string expectedDeviceUuid)
    {
        var reading = SidecarJsonReader.Read(utf8Json);
        if (reading is JsonReadOutcome.Rejected rejected)
        {
            // A reader result of JsonMalformed is reported as Incomplete rather than Rejected;
            // every other reader reason passes through unchanged.
            return rejected.Reason == RejectReason.JsonMalformed
                ? new HandshakeOutcome.Incomplete()
                : new HandshakeOutcome.Rejected(rejected.Reason);
        }

        // Disposing the document at method exit invalidates elements taken from it, which is why
        // RawRoot below stores a clone.
        using var document = ((JsonReadOutcome.Success)reading).Document;
        var root = document.RootElement;

        // GetString yields null when the property is missing or not a JSON string; any value that
        // is not a valid UUIDv7 or differs ordinally from the expected device is refused.
        var deviceUuid = GetString(root, "deviceUuid");
        if (!MobileIdentifier.IsValidUuidV7(deviceUuid) ||
            !string.Equals(deviceUuid, expectedDeviceUuid, StringComparison.Ordinal))
        {
            return new HandshakeOutcome.Rejected(RejectReason.IdentifierInvalid);
        }

        // revision はモバイルが所有する非減少整数（必須）。
        if (!root.TryGetProperty("revision", out var revisionElement) ||
            revisionElement.ValueKind != JsonValueKind.Number ||
            !revisionElement.TryGetInt64(out var revision) ||
            revision < 0)
        {
            // Absent, non-numeric, fractional (3.5), out-of-Int64 or negative revisions all end
            // here.
            return new HandshakeOutcome.Rejected(RejectReason.RequiredFieldMissing);
        }

        var stateWire = GetString(root, "state");
        // An unrecognised or missing state does not reject: State becomes null while StateWire
        // keeps the raw text.
        HandshakeState? state = TryParseState(stateWire, out var parsed) ? parsed : null;

        // boundPcUuid is optional, but when it is present as a string it must be a valid UUIDv7.
        var boundPcUuid = GetString(root, "boundPcUuid");
        if (boundPcUuid is not null && !MobileIdentifier.IsValidUuidV7(boundPcUuid))
        {
            return new HandshakeOutcome.Rejected(RejectReason.IdentifierInvalid);
        }

        var unknown = new List<string>();
        foreach (var property in root.EnumerateObject())
        {
            // Comparison is ordinal, so "DeviceUuid" is recorded as unknown.
            if (!KnownProperties.Contains(property.Name))
            {
                unknown.Add(property.Name);
            }
        }

        var model = new HandshakeDocument(
            deviceUuid: deviceUuid,
            deviceName: Truncate(GetString(root, "deviceName")),
            createdAt: GetString(root, "createdAt"),
            rawState: stateWire,
            state: state,
            revision: revision,
            pcUuid: GetString(root, "pcUuid"),
            pcName: Truncate(GetString(root, "pcName")),
            cloudAccountHint: Truncate(GetString(root, "cloudAccountHint")),
            boundPcUuid: boundPcUuid,
            unknownPropertyNames: unknown)
        {
            // Only documents with unknown properties carry a raw copy; without them
            // ComposePcResponse writes the known fields alone.
            RawRoot = unknown.Count > 0 ? root.Clone() : null,
        };

        return new HandshakeOutcome.Success(model);
    }

    /// <summary>
    /// モバイルの前回文書（<paramref name="previous"/>）に PC 応答フィールドを足した文書を生成する。
    /// 前回文書の round-trip 情報（生 JSON・未知プロパティ・必須フィールド）は保ち、
    /// revision は前回 +1 にする。
    /// </summary>
    public static byte[] ComposePcResponse(
        HandshakeDocument previous,
        string pcUuid,
        string? pcName,
        string? cloudAccountHint)
    {
        ArgumentNullException.ThrowIfNull(previous);

        var buffer = new ArrayBufferWriter<byte>(512);
        using (var writer = new Utf8JsonWriter(buffer, new JsonWriterOptions { Indented = false }))
        {
            writer.WriteStartObject();
            writer.WriteString("deviceUuid", previous.DeviceUuid);
            WriteStringOrNull(writer, "deviceName", previous.DeviceName);
            WriteStringOrNull(writer, "createdAt", previous.CreatedAt);
            // The reply always claims pc_responded, whatever state the phone sent.
            writer.WriteString("state", ToWire(HandshakeState.PcResponded));
            // A previous revision of 4 is written as 5.
            writer.WriteNumber("revision", previous.Revision + 1);
            writer.WriteString("pcUuid", pcUuid);
            // A missing pcName becomes an empty string, whereas a missing cloudAccountHint is
            // written as JSON null.
            writer.WriteString("pcName", Truncate(pcName) ?? string.Empty);
            WriteStringOrNull(writer, "cloudAccountHint", Truncate(cloudAccountHint));
            WriteStringOrNull(writer, "boundPcUuid", previous.BoundPcUuid);

            if (previous.RawRoot is { } rawRoot)
            {
                // 未知プロパティをラウンドトリップで残す（スキーマが additionalProperties を許すため）。
                foreach (var unknownName in previous.UnknownPropertyNames)
                {
                    // Unknown names never match a known field, so appending them after the fixed
                    // fields cannot produce a duplicate of one.
                    if (rawRoot.TryGetProperty(unknownName, out var element))
                    {
                        writer.WritePropertyName(unknownName);
                        element.WriteTo(writer);
                    }
                }
            }

            writer.WriteEndObject();
        }

        return buffer.WrittenSpan.ToArray();
    }

    /// <summary>
    /// Writes an explicit null rather than leaving the property out.
    /// </summary>
    private static void WriteStringOrNull(Utf8JsonWriter writer, string name, string? value)
    {
        if (value is null)
        {
            writer.WriteNull(name);
        }
        else
        {
            writer.WriteString(name, value);
        }
    }

    private static string? GetString(JsonElement root, string name)
    {
        if (!root.TryGetProperty(name, out var element) || element.ValueKind != JsonValueKind.String)
        {
            return null;
        }

        return element.GetString();
    }

    /// <summary>
    /// Keeps at most the first 200 UTF-16 units; a 250-unit name comes back as its first 200.
    /// </summary>
    private static string? Truncate(string? value)
    {
        if (value is null)
        {
            return null;
        }

        return value.Length > 200
            ? value[..200]
            : value;
    }

    /// <summary>
    /// Ordinal set of the schema's own fields; any name outside it is treated as an extension and
    /// kept for the round trip.
    /// </summary>
    private static readonly HashSet<string> KnownProperties = new(StringComparer.Ordinal)
    {
        "deviceUuid",
        "deviceName",
        "createdAt",
        "state",
        "revision",
        "pcUuid",
        "pcName",
        "cloudAccountHint",
        "boundPcUuid",
    };
}
