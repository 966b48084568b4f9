/*
 * Lists each reason a sidecar or its image is rejected. The order runs from JSON-level faults,
 * through field, side, file-name, path, hash and size faults, to JPEG image faults, and numbering
 * starts at zero with JsonTooLarge.
 */
namespace AI_CRM.Core.MobileInbox.Validation
{
    public enum RejectReason
    {
        JsonTooLarge = 0,
        JsonEncodingInvalid,
        JsonTooDeep,
        JsonMalformed,
        RequiredFieldMissing,
        FieldTypeInvalid,
        IdentifierInvalid,
        TimestampInvalid,
        SideCountInvalid,
        SideValueInvalid,
        SideDuplicated,
        FrontSideMissing,
        SequenceInvalid,
        FileNameUnsafe,
        FileNameDuplicated,
        FilePathOutsideInbox,
        SymbolicLinkNotAllowed,
        HashInvalid,
        DeclaredSizeExceeded,
        DeclaredDimensionExceeded,
        TextTooLong,
        ListTooLong,
        ImageFormatNotJpeg,
        ImageHeaderMalformed,
        ImageDimensionExceeded,
    }
}
