/*
 * Produces a smaller JPEG copy of a scan for upload, or returns null to mean the caller should
 * send the original file. It checks the extension and decodes the file upright via
 * SkiaImageDecoder. It returns early when the long edge already fits. Otherwise it computes the
 * target size with FitLongEdge, resizes with Mitchell sampling and encodes at quality 90.
 */
using AI_CRM.Core.Interfaces;
using SkiaSharp;

namespace AI_CRM.Services;

/// <summary>
/// Shrinks high-resolution scans with SkiaSharp so the long edge is at most the
/// requested size, and re-encodes them as JPEG for upload. The original file on
/// disk stays untouched.
/// </summary>
public sealed class SkiaScanImageOptimizer : IScanImageOptimizer
{
    /// <summary>
    /// JPEG quality used for the resized upload.
    /// </summary>
    private const int JpegQuality = 90;

    private static readonly string[] SupportedImageExtensions = [".jpg", ".jpeg", ".png", ".gif", ".webp"];

    public OptimizedImage? Optimize(string imagePath, int maxLongEdge)
    {
        // A non-positive limit returns null, so the original is uploaded.
        if (maxLongEdge <= 0)
        {
            return null;
        }

        // The extension check comes before decoding, so unsupported files never reach the codec;
        // the comparison is done lower-cased.
        var ext = Path.GetExtension(imagePath).ToLowerInvariant();
        if (!SupportedImageExtensions.Contains(ext))
        {
            return null;
        }

        try
        {
            // Use codec-aware decode so the EXIF orientation (and any rotate/mirror
            // transform) is baked into the pixels. Otherwise a phone scan of a
            // portrait name-card ships as landscape bytes and bounding-box
            // fractions are interpreted against the wrong axes.
            using var source = SkiaImageDecoder.DecodeOriented(imagePath);
            if (source is null || source.Width <= 0 || source.Height <= 0)
            {
                return null;
            }

            // Rotation can swap the axes but never changes the long edge, so this test matches the
            // file's own long edge.
            if (Math.Max(source.Width, source.Height) <= maxLongEdge)
            {
                // Already small enough — let the caller upload the original.
                return null;
            }

            var (newWidth, newHeight) = SkiaImageDecoder.FitLongEdge(source.Width, source.Height, maxLongEdge);
            using var resized = SkiaImageDecoder.ResizeHighQuality(source, newWidth, newHeight);
            if (resized is null)
            {
                return null;
            }

            using var image = SKImage.FromBitmap(resized);
            using var encoded = image.Encode(SKEncodedImageFormat.Jpeg, JpegQuality);
            // The MIME type is always image/jpeg, even for PNG, GIF or WebP sources, because every
            // resized output is JPEG and keeps no transparency.
            return encoded is null ? null : new OptimizedImage(encoded.ToArray(), "image/jpeg");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or OutOfMemoryException)
        {
            // Best-effort optimization — any failure (bad codec / corrupt file /
            // out of memory) falls back to the original-file upload path.
            return null;
        }
    }
}
