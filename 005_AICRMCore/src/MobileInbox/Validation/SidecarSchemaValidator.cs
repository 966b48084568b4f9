/*
 * Decides whether a parsed capture metadata JSON document is accepted, rejected with one reason,
 * or reported as an unsupported schema version, and on acceptance builds a typed SidecarDocument
 * from it. Validate walks the root in a fixed order and calls one reader per section: device,
 * batch, sides, capture, local OCR, then hints. It returns the first failure it meets, so the
 * order of the checks decides which reason a document with several faults receives. Section
 * readers return a nullable outcome, where null means success, plus an out value. Field helpers
 * instead return a bool plus an out reason, which callers pass to Reject.
 */
using System.Globalization;
using System.Text.Json;
using AI_CRM.Core.MobileInbox.Documents;

namespace AI_CRM.Core.MobileInbox.Validation;

/// <summary>
/// All members are static and keep no state between calls. Validate reads JsonElement values from
/// the given JsonDocument, so that document must not be disposed while Validate runs.
/// </summary>
public static class SidecarSchemaValidator
{
    /// <summary>
    /// Only this exact schemaVersion value gets past the version check; any other integer, lower or
    /// higher, yields Unsupported instead of a rejection.
    /// </summary>
    public const int SupportedSchemaVersion = 1;

    /// <summary>
    /// TryParseExact tries these patterns in order. They allow a trailing literal Z or a ±hh:mm
    /// offset, with an optional fraction of up to seven digits, so a lowercase z or a space instead
    /// of T is not matched.
    /// </summary>
    private static readonly string[] AcceptedCapturedAtFormats =
    {
        "yyyy'-'MM'-'dd'T'HH':'mm':'ss'Z'",
        "yyyy'-'MM'-'dd'T'HH':'mm':'ss.FFFFFFF'Z'",
        "yyyy'-'MM'-'dd'T'HH':'mm':'sszzz",
        "yyyy'-'MM'-'dd'T'HH':'mm':'ss.FFFFFFFzzz",
    };

    /// <summary>
    /// These exact lowercase words are the only accepted side values and are compared ordinally, so
    /// "Front" or "BACK" is rejected. The same constants name the localOcr properties that hold
    /// each side's text.
    /// </summary>
    private const string SideFront = "front";
    private const string SideBack = "back";
    /// <summary>
    /// Checked before any parsing, so an oversized capturedAt string fails at once without reaching
    /// TryParseExact.
    /// </summary>
    private const int MaxTimestampLength = 40;
    /// <summary>
    /// A SHA-256 digest is 32 bytes, which is 64 hex characters.
    /// </summary>
    private const int Sha256HexLength = 64;

    public static SidecarParseOutcome Validate(JsonDocument doc)
    {
        ArgumentNullException.ThrowIfNull(doc);

        var root = doc.RootElement;
        // A root that is an array, string or number is reported as JsonMalformed, not as
        // FieldTypeInvalid.
        if (root.ValueKind != JsonValueKind.Object)
        {
            return Reject(RejectReason.JsonMalformed);
        }

        if (!root.TryGetProperty("schemaVersion", out var schemaNode))
        {
            return Reject(RejectReason.RequiredFieldMissing);
        }

        // A non-number, or a number that does not fit Int32 or has a fraction, gets
        // FieldTypeInvalid rather than Unsupported. For example, 1.5 or the string "1" both fail
        // here.
        if (schemaNode.ValueKind != JsonValueKind.Number || !schemaNode.TryGetInt32(out var schemaVersion))
        {
            return Reject(RejectReason.FieldTypeInvalid);
        }

        // This runs before any other field is read, so a document of another version is reported
        // as Unsupported(version) whatever else it contains. For example, schemaVersion 2 returns
        // Unsupported(2) even when sides is missing.
        if (schemaVersion != SupportedSchemaVersion)
        {
            return new SidecarParseOutcome.Unsupported(schemaVersion);
        }

        // A missing or null captureId gives RequiredFieldMissing, and a non-string gives
        // FieldTypeInvalid. An empty string passes this step and is left to the identifier check.
        if (!TryGetRequiredString(root, "captureId", out var captureId, out var reason))
        {
            return Reject(reason);
        }

        if (!MobileIdentifier.IsValidUuidV7(captureId))
        {
            return Reject(RejectReason.IdentifierInvalid);
        }

        if (!TryGetRequiredString(root, "capturedAt", out var capturedAtRaw, out reason))
        {
            return Reject(reason);
        }

        // The null-forgiving operator holds because TryGetRequiredString always sets a non-null
        // value when it returns true.
        if (!TryParseUtcTimestamp(capturedAtRaw!, out var capturedAt))
        {
            return Reject(RejectReason.TimestampInvalid);
        }

        // capturedTimeZone is free text of at most 200 characters. It is not matched against any
        // zone list and does not affect how capturedAt is parsed.
        if (!TryGetOptionalString(root, "capturedTimeZone", MobileInboxLimits.MaxShortTextLength, out var capturedTimeZone, out reason))
        {
            return Reject(reason);
        }

        // The property pattern both tests for a failure and captures it. Because sections are read
        // in this order, a document with a bad device and bad sides is rejected for the device.
        if (TryReadDevice(root, out var device) is { } deviceReason)
        {
            return deviceReason;
        }

        if (TryReadBatch(root, out var batch) is { } batchReason)
        {
            return batchReason;
        }

        if (TryReadSides(root, out var sides) is { } sidesReason)
        {
            return sidesReason;
        }

        if (TryReadCapture(root, out var capture) is { } captureReason)
        {
            return captureReason;
        }

        if (TryReadLocalOcr(root, out var localOcr) is { } localOcrReason)
        {
            return localOcrReason;
        }

        if (TryReadHints(root, out var hints) is { } hintsReason)
        {
            return hintsReason;
        }

        // device and sides are non-null here because their readers leave them null only when
        // returning a failure. The optional sections stay null when they are absent or JSON null.
        var document = new SidecarDocument(
            schemaVersion,
            captureId!,
            capturedAt,
            capturedTimeZone,
            device!,
            sides!,
            batch,
            capture,
            localOcr,
            hints);

        return new SidecarParseOutcome.Accepted(document);
    }

    /// <summary>
    /// Each entry is read fully by TryReadSide before any cross-entry rule runs. The array must
    /// then hold exactly one front, at most one back, sequences forming 0..n-1, and file names that
    /// are unique ignoring case. On success the list is ordered by sequence, so each index equals
    /// its sequence.
    /// </summary>
    private static SidecarParseOutcome? TryReadSides(JsonElement root, out IReadOnlyList<SidecarSide>? sides)
    {
        sides = null;
        if (!root.TryGetProperty("sides", out var sidesElement))
        {
            return Reject(RejectReason.RequiredFieldMissing);
        }

        if (sidesElement.ValueKind != JsonValueKind.Array)
        {
            return Reject(RejectReason.FieldTypeInvalid);
        }

        var length = sidesElement.GetArrayLength();
        // An empty array or one with three or more entries gives SideCountInvalid before any entry
        // is parsed.
        if (length < 1 || length > MobileInboxLimits.MaxSideCount)
        {
            return Reject(RejectReason.SideCountInvalid);
        }

        var materialized = new List<SidecarSide>(length);
        foreach (var element in sidesElement.EnumerateArray())
        {
            // The first bad entry ends the loop, so later entries are not examined.
            if (TryReadSide(element, out var side) is { } sideReason)
            {
                return sideReason;
            }

            materialized.Add(side!);
        }

        // For example, [back] gives FrontSideMissing, and [front, front] has frontCount 2 and
        // gives SideDuplicated. The front check runs first, so [back, back] reports
        // FrontSideMissing.
        var frontCount = materialized.Count(s => s.Side == SidecarSideKind.Front);
        var backCount = materialized.Count(s => s.Side == SidecarSideKind.Back);
        if (frontCount == 0)
        {
            return Reject(RejectReason.FrontSideMissing);
        }

        if (frontCount > 1 || backCount > 1)
        {
            return Reject(RejectReason.SideDuplicated);
        }

        // The sorted sequences must read 0, then 1. One side with sequence 1 gives [1], which
        // mismatches at index 0; two sides both at 0 give [0,0], which mismatches at index 1. Both
        // cases give SequenceInvalid.
        var sequences = materialized.Select(s => s.Sequence).OrderBy(s => s).ToArray();
        for (var expected = 0; expected < sequences.Length; expected++)
        {
            if (sequences[expected] != expected)
            {
                return Reject(RejectReason.SequenceInvalid);
            }
        }

        var fileNames = materialized.Select(s => s.FileName).ToArray();
        // Names are compared ordinally ignoring case, so "Card.jpg" and "card.JPG" count as
        // duplicates.
        if (fileNames.Distinct(StringComparer.OrdinalIgnoreCase).Count() != fileNames.Length)
        {
            return Reject(RejectReason.FileNameDuplicated);
        }

        sides = materialized.OrderBy(s => s.Sequence).ToArray();
        return null;
    }

    /// <summary>
    /// Fields are read in a fixed order: side, sequence, file, sha256, bytes, then the optional
    /// mediaType, width, height and orientation. The first failing field decides the reason.
    /// </summary>
    private static SidecarParseOutcome? TryReadSide(JsonElement element, out SidecarSide? side)
    {
        side = null;
        if (element.ValueKind != JsonValueKind.Object)
        {
            return Reject(RejectReason.FieldTypeInvalid);
        }

        if (!TryGetRequiredString(element, "side", out var sideText, out var reason))
        {
            return Reject(reason);
        }

        SidecarSideKind sideKind;
        if (string.Equals(sideText, SideFront, StringComparison.Ordinal))
        {
            sideKind = SidecarSideKind.Front;
        }
        else if (string.Equals(sideText, SideBack, StringComparison.Ordinal))
        {
            sideKind = SidecarSideKind.Back;
        }
        else
        {
            return Reject(RejectReason.SideValueInvalid);
        }

        if (!element.TryGetProperty("sequence", out var sequenceElement))
        {
            return Reject(RejectReason.RequiredFieldMissing);
        }

        if (sequenceElement.ValueKind != JsonValueKind.Number || !sequenceElement.TryGetInt32(out var sequence))
        {
            return Reject(RejectReason.FieldTypeInvalid);
        }

        // Only 0 or 1 is allowed, matching the limit of two sides; a sequence of 2 gives
        // SequenceInvalid.
        if (sequence is < 0 or >= MobileInboxLimits.MaxSideCount)
        {
            return Reject(RejectReason.SequenceInvalid);
        }

        if (!TryGetRequiredString(element, "file", out var file, out reason))
        {
            return Reject(reason);
        }

        // The 128-character cap is applied first, and the name is then passed to
        // InboxPathGuard.IsSafeBaseName. Either failure gives FileNameUnsafe.
        if (file!.Length > MobileInboxLimits.MaxFileNameLength || !InboxPathGuard.IsSafeBaseName(file))
        {
            return Reject(RejectReason.FileNameUnsafe);
        }

        if (!TryGetRequiredString(element, "sha256", out var sha256, out reason))
        {
            return Reject(reason);
        }

        // The hash must be exactly 64 characters of 0-9 and a-f. An uppercase digest is rejected
        // with HashInvalid rather than being lowercased.
        if (!IsLowercaseHex(sha256!, Sha256HexLength))
        {
            return Reject(RejectReason.HashInvalid);
        }

        if (!element.TryGetProperty("bytes", out var bytesElement))
        {
            return Reject(RejectReason.RequiredFieldMissing);
        }

        // bytes is read as Int64, so a fraction or a quoted number gives FieldTypeInvalid.
        if (bytesElement.ValueKind != JsonValueKind.Number || !bytesElement.TryGetInt64(out var bytes))
        {
            return Reject(RejectReason.FieldTypeInvalid);
        }

        // The accepted range is 1 to 8388608 inclusive. Zero, a negative value or anything larger
        // gives DeclaredSizeExceeded.
        if (bytes <= 0 || bytes > MobileInboxLimits.MaxImageBytes)
        {
            return Reject(RejectReason.DeclaredSizeExceeded);
        }

        // mediaType may be any string up to 200 characters; it is not matched against a list.
        if (!TryGetOptionalString(element, "mediaType", MobileInboxLimits.MaxShortTextLength, out var mediaType, out reason))
        {
            return Reject(reason);
        }

        if (!TryGetOptionalInt32(element, "width", out var width, out reason))
        {
            return Reject(reason);
        }

        if (!TryGetOptionalInt32(element, "height", out var height, out reason))
        {
            return Reject(reason);
        }

        // A missing width or height is null, and null matches no relational pattern, so only
        // present values are range-checked. For example, a width of 0 or 2001 fails, while a null
        // width with a height of 1500 passes.
        if (width is <= 0 or > MobileInboxLimits.MaxImageLongEdge || height is <= 0 or > MobileInboxLimits.MaxImageLongEdge)
        {
            return Reject(RejectReason.DeclaredDimensionExceeded);
        }

        // This check runs only when both dimensions are present, and the product is computed in
        // long arithmetic. The limit is exceeded only when the product is strictly greater, so
        // 2000 × 2000 = 4000000 is allowed.
        if (width.HasValue && height.HasValue)
        {
            var pixels = (long)width.Value * height.Value;
            if (pixels > MobileInboxLimits.MaxImagePixels)
            {
                return Reject(RejectReason.DeclaredDimensionExceeded);
            }
        }

        if (!TryGetOptionalInt32(element, "orientation", out var orientation, out reason))
        {
            return Reject(reason);
        }

        // As with width, a null orientation passes. A present value must be 1 through 8, and
        // anything else is reported as FieldTypeInvalid.
        if (orientation is < 1 or > 8)
        {
            return Reject(RejectReason.FieldTypeInvalid);
        }

        side = new SidecarSide(
            sideKind,
            sequence,
            file,
            sha256!,
            bytes,
            mediaType,
            width,
            height,
            orientation);
        return null;
    }

    /// <summary>
    /// device is required: absent or null gives RequiredFieldMissing, and a non-object gives
    /// FieldTypeInvalid. Its id must be a string that passes MobileIdentifier.IsValidUuidV7; the
    /// other fields are optional.
    /// </summary>
    private static SidecarParseOutcome? TryReadDevice(JsonElement root, out SidecarDevice? device)
    {
        device = null;
        if (!root.TryGetProperty("device", out var deviceElement) || deviceElement.ValueKind == JsonValueKind.Null)
        {
            return Reject(RejectReason.RequiredFieldMissing);
        }

        if (deviceElement.ValueKind != JsonValueKind.Object)
        {
            return Reject(RejectReason.FieldTypeInvalid);
        }

        if (!TryGetRequiredString(deviceElement, "id", out var id, out var reason))
        {
            return Reject(reason);
        }

        if (!MobileIdentifier.IsValidUuidV7(id))
        {
            return Reject(RejectReason.IdentifierInvalid);
        }

        // The calls are chained with ||, so the first failing call sets reason and the rest are
        // skipped. The out variables are used below only when every call succeeded.
        if (!TryGetOptionalString(deviceElement, "name", MobileInboxLimits.MaxShortTextLength, out var name, out reason) ||
            !TryGetOptionalString(deviceElement, "platform", MobileInboxLimits.MaxShortTextLength, out var platform, out reason) ||
            !TryGetOptionalString(deviceElement, "osVersion", MobileInboxLimits.MaxShortTextLength, out var osVersion, out reason) ||
            !TryGetOptionalString(deviceElement, "appVersion", MobileInboxLimits.MaxShortTextLength, out var appVersion, out reason))
        {
            return Reject(reason);
        }

        // When present, appBuild must be a JSON integer that fits Int32; a quoted "42" gives
        // FieldTypeInvalid.
        if (!TryGetOptionalInt32(deviceElement, "appBuild", out var appBuild, out reason))
        {
            return Reject(reason);
        }

        device = new SidecarDevice(id!, name, platform, osVersion, appVersion, appBuild);
        return null;
    }

    private static SidecarParseOutcome? TryReadBatch(JsonElement root, out SidecarBatch? batch)
    {
        batch = null;
        if (!TryGetOptionalObject(root, "batch", out var batchElement, out var reason))
        {
            return Reject(reason);
        }

        // When batch is absent, TryGetOptionalObject leaves a default element whose kind is
        // Undefined. This line therefore returns success with batch still null.
        if (batchElement.ValueKind != JsonValueKind.Object)
        {
            return null;
        }

        string? batchId = null;
        // The batch id is optional, but when present and not null it must be a string that passes
        // the identifier check.
        if (batchElement.TryGetProperty("id", out var idElement) && idElement.ValueKind != JsonValueKind.Null)
        {
            if (idElement.ValueKind != JsonValueKind.String)
            {
                return Reject(RejectReason.FieldTypeInvalid);
            }

            batchId = idElement.GetString();
            if (!MobileIdentifier.IsValidUuidV7(batchId))
            {
                return Reject(RejectReason.IdentifierInvalid);
            }
        }

        if (!TryGetOptionalString(batchElement, "name", MobileInboxLimits.MaxShortTextLength, out var name, out reason) ||
            !TryGetOptionalString(batchElement, "location", MobileInboxLimits.MaxShortTextLength, out var location, out reason))
        {
            return Reject(reason);
        }

        batch = new SidecarBatch(batchId, name, location);
        return null;
    }

    /// <summary>
    /// The four flags must be true or false literals, and confidence and blurScore must be finite
    /// numbers. No range is applied to either number.
    /// </summary>
    private static SidecarParseOutcome? TryReadCapture(JsonElement root, out SidecarCapture? capture)
    {
        capture = null;
        if (!TryGetOptionalObject(root, "capture", out var captureElement, out var reason))
        {
            return Reject(reason);
        }

        if (captureElement.ValueKind != JsonValueKind.Object)
        {
            return null;
        }

        if (!TryGetOptionalBoolean(captureElement, "autoDetected", out var autoDetected, out reason) ||
            !TryGetOptionalBoolean(captureElement, "warpApplied", out var warpApplied, out reason) ||
            !TryGetOptionalBoolean(captureElement, "flashUsed", out var flashUsed, out reason) ||
            !TryGetOptionalBoolean(captureElement, "exifStripped", out var exifStripped, out reason))
        {
            return Reject(reason);
        }

        if (!TryGetOptionalDouble(captureElement, "confidence", out var confidence, out reason) ||
            !TryGetOptionalDouble(captureElement, "blurScore", out var blurScore, out reason))
        {
            return Reject(reason);
        }

        // cornersNormalized is only checked for length: an array of more than 8 entries gives
        // ListTooLong. A missing, null or non-array value passes, and the entries themselves are
        // not examined.
        if (captureElement.TryGetProperty("cornersNormalized", out var corners) &&
            corners.ValueKind == JsonValueKind.Array &&
            corners.GetArrayLength() > 8)
        {
            return Reject(RejectReason.ListTooLong);
        }

        capture = new SidecarCapture(
            autoDetected,
            warpApplied,
            confidence,
            blurScore,
            flashUsed,
            exifStripped);
        return null;
    }

    private static SidecarParseOutcome? TryReadLocalOcr(JsonElement root, out SidecarLocalOcr? localOcr)
    {
        localOcr = null;
        if (!TryGetOptionalObject(root, "localOcr", out var ocrElement, out var reason))
        {
            return Reject(reason);
        }

        if (ocrElement.ValueKind != JsonValueKind.Object)
        {
            return null;
        }

        if (!TryGetOptionalString(ocrElement, "engine", MobileInboxLimits.MaxShortTextLength, out var engine, out reason) ||
            !TryGetOptionalString(ocrElement, "engineVersion", MobileInboxLimits.MaxShortTextLength, out var engineVersion, out reason) ||
            !TryGetOptionalString(ocrElement, "lang", MobileInboxLimits.MaxShortTextLength, out var lang, out reason))
        {
            return Reject(reason);
        }

        // The side text is read from properties named "front" and "back" under localOcr. Either
        // side may be absent on its own.
        if (!TryReadOcrSideText(ocrElement, SideFront, out var frontText, out reason) ||
            !TryReadOcrSideText(ocrElement, SideBack, out var backText, out reason))
        {
            return Reject(reason);
        }

        localOcr = new SidecarLocalOcr(
            engine,
            engineVersion,
            lang,
            frontText,
            backText);
        return null;
    }

    /// <summary>
    /// A missing or null side object counts as success with null text, while a side that is not an
    /// object gives FieldTypeInvalid. The text may be up to 8000 characters, after which
    /// TextTooLong is returned. reason is meaningful only when false is returned.
    /// </summary>
    private static bool TryReadOcrSideText(
        JsonElement localOcrElement,
        string propertyName,
        out string? text,
        out RejectReason reason)
    {
        text = null;
        reason = RejectReason.JsonTooLarge;
        if (!localOcrElement.TryGetProperty(propertyName, out var sideElement) ||
            sideElement.ValueKind == JsonValueKind.Null)
        {
            return true;
        }

        if (sideElement.ValueKind != JsonValueKind.Object)
        {
            reason = RejectReason.FieldTypeInvalid;
            return false;
        }

        return TryGetOptionalString(sideElement, "text", MobileInboxLimits.MaxOcrTextLength, out text, out reason);
    }

    /// <summary>
    /// meetingDate is kept as raw text up to 200 characters and is never parsed as a date, and note
    /// may be up to 2000 characters. tags and perCard.marks come from TryReadStringList, which
    /// yields an empty list rather than null when the property is absent.
    /// </summary>
    private static SidecarParseOutcome? TryReadHints(JsonElement root, out SidecarHints? hints)
    {
        hints = null;
        if (!TryGetOptionalObject(root, "hints", out var hintsElement, out var reason))
        {
            return Reject(reason);
        }

        if (hintsElement.ValueKind != JsonValueKind.Object)
        {
            return null;
        }

        if (!TryGetOptionalString(hintsElement, "meetingDate", MobileInboxLimits.MaxShortTextLength, out var meetingDate, out reason) ||
            !TryGetOptionalString(hintsElement, "note", MobileInboxLimits.MaxNoteLength, out var note, out reason))
        {
            return Reject(reason);
        }

        IReadOnlyList<string> tags;
        if (!TryReadStringList(hintsElement, "tags", out tags, out reason))
        {
            return Reject(reason);
        }

        string? perCardNote = null;
        IReadOnlyList<string> perCardMarks = Array.Empty<string>();
        // perCard is optional. When it is absent or null, perCardNote stays null and perCardMarks
        // stays an empty array.
        if (hintsElement.TryGetProperty("perCard", out var perCardElement) &&
            perCardElement.ValueKind != JsonValueKind.Null)
        {
            if (perCardElement.ValueKind != JsonValueKind.Object)
            {
                return Reject(RejectReason.FieldTypeInvalid);
            }

            if (!TryGetOptionalString(perCardElement, "note", MobileInboxLimits.MaxNoteLength, out perCardNote, out reason))
            {
                return Reject(reason);
            }

            if (!TryReadStringList(perCardElement, "marks", out perCardMarks, out reason))
            {
                return Reject(reason);
            }
        }

        hints = new SidecarHints(meetingDate, note, tags, perCardNote, perCardMarks);
        return null;
    }

    /// <summary>
    /// A missing or null property gives an empty list and success, and a non-array gives
    /// FieldTypeInvalid. More than 20 entries gives ListTooLong before any item is looked at. Each
    /// item must be a string of at most 50 characters, so a null item fails as FieldTypeInvalid; an
    /// empty array is accepted.
    /// </summary>
    private static bool TryReadStringList(
        JsonElement parent,
        string propertyName,
        out IReadOnlyList<string> values,
        out RejectReason reason)
    {
        values = Array.Empty<string>();
        reason = RejectReason.JsonTooLarge;
        if (!parent.TryGetProperty(propertyName, out var listElement) ||
            listElement.ValueKind == JsonValueKind.Null)
        {
            return true;
        }

        if (listElement.ValueKind != JsonValueKind.Array)
        {
            reason = RejectReason.FieldTypeInvalid;
            return false;
        }

        if (listElement.GetArrayLength() > 20)
        {
            reason = RejectReason.ListTooLong;
            return false;
        }

        var materialized = new List<string>(listElement.GetArrayLength());
        foreach (var item in listElement.EnumerateArray())
        {
            if (item.ValueKind != JsonValueKind.String)
            {
                reason = RejectReason.FieldTypeInvalid;
                return false;
            }

            var value = item.GetString() ?? string.Empty;
            if (value.Length > 50)
            {
                reason = RejectReason.TextTooLong;
                return false;
            }

            materialized.Add(value);
        }

        values = materialized;
        return true;
    }

    /// <summary>
    /// The result is typed as the base outcome so that both Validate and the nullable section
    /// readers can return it directly.
    /// </summary>
    private static SidecarParseOutcome Reject(RejectReason reason) => new SidecarParseOutcome.Rejected(reason);

    /// <summary>
    /// An absent or JSON null property gives RequiredFieldMissing, and a number, bool, object or
    /// array gives FieldTypeInvalid. Unlike the optional variant, no length limit is applied here.
    /// </summary>
    private static bool TryGetRequiredString(JsonElement parent, string propertyName, out string? value, out RejectReason reason)
    {
        value = null;
        reason = RejectReason.JsonTooLarge;
        if (!parent.TryGetProperty(propertyName, out var element) || element.ValueKind == JsonValueKind.Null)
        {
            reason = RejectReason.RequiredFieldMissing;
            return false;
        }

        if (element.ValueKind != JsonValueKind.String)
        {
            reason = RejectReason.FieldTypeInvalid;
            return false;
        }

        value = element.GetString() ?? string.Empty;
        return true;
    }

    /// <summary>
    /// An absent or null property gives success with a null value, and a non-string gives
    /// FieldTypeInvalid. Text longer than maxLength gives TextTooLong. Length counts UTF-16 code
    /// units, so a character outside the Basic Multilingual Plane counts as two.
    /// </summary>
    private static bool TryGetOptionalString(JsonElement parent, string propertyName, int maxLength, out string? value, out RejectReason reason)
    {
        value = null;
        reason = RejectReason.JsonTooLarge;
        if (!parent.TryGetProperty(propertyName, out var element) || element.ValueKind == JsonValueKind.Null)
        {
            return true;
        }

        if (element.ValueKind != JsonValueKind.String)
        {
            reason = RejectReason.FieldTypeInvalid;
            return false;
        }

        var text = element.GetString();
        if (text is not null && text.Length > maxLength)
        {
            reason = RejectReason.TextTooLong;
            return false;
        }

        value = text;
        return true;
    }

    /// <summary>
    /// A number with a fraction, or one outside Int32 such as 3000000000, gives FieldTypeInvalid.
    /// An absent or null property gives success with null.
    /// </summary>
    private static bool TryGetOptionalInt32(JsonElement parent, string propertyName, out int? value, out RejectReason reason)
    {
        value = null;
        reason = RejectReason.JsonTooLarge;
        if (!parent.TryGetProperty(propertyName, out var element) || element.ValueKind == JsonValueKind.Null)
        {
            return true;
        }

        if (element.ValueKind != JsonValueKind.Number || !element.TryGetInt32(out var parsed))
        {
            reason = RejectReason.FieldTypeInvalid;
            return false;
        }

        value = parsed;
        return true;
    }

    /// <summary>
    /// After parsing, NaN and infinite results are also rejected, so any value this method returns
    /// is finite.
    /// </summary>
    private static bool TryGetOptionalDouble(JsonElement parent, string propertyName, out double? value, out RejectReason reason)
    {
        value = null;
        reason = RejectReason.JsonTooLarge;
        if (!parent.TryGetProperty(propertyName, out var element) || element.ValueKind == JsonValueKind.Null)
        {
            return true;
        }

        if (element.ValueKind != JsonValueKind.Number || !element.TryGetDouble(out var parsed))
        {
            reason = RejectReason.FieldTypeInvalid;
            return false;
        }

        if (double.IsNaN(parsed) || double.IsInfinity(parsed))
        {
            reason = RejectReason.FieldTypeInvalid;
            return false;
        }

        value = parsed;
        return true;
    }

    /// <summary>
    /// Only the JSON literals true and false are accepted; the string "true" or the number 1 gives
    /// FieldTypeInvalid.
    /// </summary>
    private static bool TryGetOptionalBoolean(JsonElement parent, string propertyName, out bool? value, out RejectReason reason)
    {
        value = null;
        reason = RejectReason.JsonTooLarge;
        if (!parent.TryGetProperty(propertyName, out var element) || element.ValueKind == JsonValueKind.Null)
        {
            return true;
        }

        if (element.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
        {
            reason = RejectReason.FieldTypeInvalid;
            return false;
        }

        value = element.GetBoolean();
        return true;
    }

    /// <summary>
    /// An absent or null property gives success with a default element. Callers tell that case
    /// apart from a present object by checking for ValueKind.Object.
    /// </summary>
    private static bool TryGetOptionalObject(
        JsonElement parent,
        string propertyName,
        out JsonElement element,
        out RejectReason reason)
    {
        element = default;
        reason = RejectReason.JsonTooLarge;
        if (!parent.TryGetProperty(propertyName, out var node) || node.ValueKind == JsonValueKind.Null)
        {
            return true;
        }

        if (node.ValueKind != JsonValueKind.Object)
        {
            reason = RejectReason.FieldTypeInvalid;
            return false;
        }

        element = node;
        return true;
    }

    /// <summary>
    /// The raw text is checked for length and then for an explicit zone before the exact parse
    /// runs. AssumeUniversal makes the literal-Z formats read as UTC, and AdjustToUniversal shifts
    /// any offset to zero. For example, 10:30:00+02:00 becomes 08:30:00 with offset zero.
    /// </summary>
    private static bool TryParseUtcTimestamp(string raw, out DateTimeOffset value)
    {
        value = default;
        if (raw.Length > MaxTimestampLength)
        {
            return false;
        }

        // A value without a trailing Z or ±hh:mm is rejected here, before TryParseExact is called.
        if (!HasExplicitTimeZone(raw))
        {
            return false;
        }

        return DateTimeOffset.TryParseExact(
            raw,
            AcceptedCapturedAtFormats,
            CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal,
            out value);
    }

    /// <summary>
    /// Only the ending is checked: an uppercase Z, or six characters shaped as sign, two digits,
    /// colon, two digits. For example, "+05:30" passes, while "+0530" and a lowercase "z" fail. The
    /// digits are not checked for an hour or minute range here.
    /// </summary>
    private static bool HasExplicitTimeZone(string raw)
    {
        if (raw.EndsWith('Z'))
        {
            return true;
        }

        // A string shorter than six characters cannot hold ±hh:mm. This guard also keeps the
        // AsSpan start index from going negative.
        if (raw.Length < 6)
        {
            return false;
        }

        var suffix = raw.AsSpan(raw.Length - 6);
        return (suffix[0] == '+' || suffix[0] == '-') &&
               char.IsAsciiDigit(suffix[1]) &&
               char.IsAsciiDigit(suffix[2]) &&
               suffix[3] == ':' &&
               char.IsAsciiDigit(suffix[4]) &&
               char.IsAsciiDigit(suffix[5]);
    }

    /// <summary>
    /// Length is compared first, so a wrong-sized value is rejected without scanning its
    /// characters. Only 0-9 and a-f pass, so any uppercase letter fails.
    /// </summary>
    private static bool IsLowercaseHex(string value, int expectedLength)
    {
        if (value.Length != expectedLength)
        {
            return false;
        }

        foreach (var c in value)
        {
            var isLowerHex = (c is >= 'a' and <= 'f') || (c is >= '0' and <= '9');
            if (!isLowerHex)
            {
                return false;
            }
        }

        return true;
    }
}
