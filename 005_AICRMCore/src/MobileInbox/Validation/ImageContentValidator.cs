/*
 * Inspects the leading bytes of a captured image without decoding it. The bytes must start with a
 * JPEG start-of-image marker; the marker segments are then walked until a start-of-frame segment
 * gives the pixel size, which must stay within the inbox limits. A scan, end or second
 * start-of-image marker before the frame, a segment running past the bytes, or more than
 * MaxJpegSegmentScans segments mean a malformed header. Restart markers carry no length and are
 * not counted.
 */
using AI_CRM.Core.MobileInbox.Documents;

namespace AI_CRM.Core.MobileInbox.Validation;

/// <summary>撮影画像の中身（JPEG ヘッダと寸法）の検査。</summary>
public static class ImageContentValidator
{
    /// <summary>先頭バイト列を調べ、受理なら寸法付き、拒否なら理由付きの結果を返す。</summary>
    public static ImageInspection Inspect(ReadOnlySpan<byte> header)
    {
        if (header.Length < 2 || header[0] != 0xFF || header[1] != 0xD8)
        {
            return ImageInspection.Rejected(RejectReason.ImageFormatNotJpeg);
        }

        var position = 2;
        var segments = 0;
        while (position + 1 < header.Length)
        {
            if (header[position] != 0xFF)
            {
                return ImageInspection.Rejected(RejectReason.ImageHeaderMalformed);
            }

            var marker = header[position + 1];
            position += 2;
            // Fill bytes (FF FF) and standalone markers (TEM, RSTn) have no length field.
            if (marker == 0xFF)
            {
                position--;
                continue;
            }
            if (marker == 0x01 || marker is >= 0xD0 and <= 0xD7)
            {
                continue;
            }
            if (marker is 0xD8 or 0xD9 or 0xDA || ++segments > MobileInboxLimits.MaxJpegSegmentScans
                || position + 2 > header.Length)
            {
                return ImageInspection.Rejected(RejectReason.ImageHeaderMalformed);
            }

            var length = (header[position] << 8) | header[position + 1];
            if (length < 2 || position + length > header.Length)
            {
                return ImageInspection.Rejected(RejectReason.ImageHeaderMalformed);
            }

            // SOF0–SOF15, leaving out DHT (C4), JPG (C8) and DAC (CC).
            if (marker is >= 0xC0 and <= 0xCF and not 0xC4 and not 0xC8 and not 0xCC)
            {
                if (length < 7)
                {
                    return ImageInspection.Rejected(RejectReason.ImageHeaderMalformed);
                }

                var height = (header[position + 3] << 8) | header[position + 4];
                var width = (header[position + 5] << 8) | header[position + 6];
                if (width == 0 || height == 0)
                {
                    return ImageInspection.Rejected(RejectReason.ImageHeaderMalformed);
                }

                return width > MobileInboxLimits.MaxImageLongEdge || height > MobileInboxLimits.MaxImageLongEdge
                       || (long)width * height > MobileInboxLimits.MaxImagePixels
                    ? ImageInspection.Rejected(RejectReason.ImageDimensionExceeded)
                    : ImageInspection.Accepted(width, height);
            }

            position += length;
        }

        return ImageInspection.Rejected(RejectReason.ImageHeaderMalformed);
    }
}
