/*
 * Turns a reject reason into the short Japanese sentence written into the capture's status file,
 * which the phone shows to the person who sent the capture. Reasons are grouped by what the person
 * can do about them; every group asks for the card to be captured again.
 */
namespace AI_CRM.Core.MobileInbox.Validation;

/// <summary>却下理由の利用者向けの文。</summary>
public static class RejectionMessages
{
    public static string ForUser(RejectReason reason) => reason switch
    {
        RejectReason.DeclaredSizeExceeded or RejectReason.DeclaredDimensionExceeded
            or RejectReason.ImageDimensionExceeded =>
            "画像が大きすぎるため取り込めませんでした。お手数ですが、もう一度撮影してお送りください。",
        RejectReason.ImageFormatNotJpeg or RejectReason.ImageHeaderMalformed =>
            "画像を読み取れなかったため取り込めませんでした。お手数ですが、もう一度撮影してお送りください。",
        RejectReason.FileNameUnsafe or RejectReason.FileNameDuplicated or RejectReason.FilePathOutsideInbox
            or RejectReason.SymbolicLinkNotAllowed =>
            "ファイルの置き場所に問題があったため取り込めませんでした。お手数ですが、もう一度撮影してお送りください。",
        _ => "送られたデータの形式に問題があったため取り込めませんでした。お手数ですが、もう一度撮影してお送りください。",
    };
}
