/*
 * Produces the square contact photo from an image file. It decodes the image upright via
 * SkiaImageDecoder, draws it scaled to fit and centered on a white edge×edge surface, then
 * snapshots the surface and encodes it as JPEG. Every failure path, including bad arguments,
 * returns null instead of throwing.
 */
using AI_CRM.Core.Interfaces;
using SkiaSharp;

namespace AI_CRM.Services;

/// <summary>
/// Builds a small square portrait from a business-card image for the
/// contact's vCard PHOTO field. The whole image is fitted into an
/// edge×edge square on a white background and returned as JPEG bytes
/// (q=80), small enough to embed in the .vcf.
/// </summary>
public sealed class SkiaContactPhotoBuilder : IContactPhotoBuilder
{
    private const int JpegQuality = 80;

    public byte[]? BuildSquarePhoto(string imagePath, int edge = 500)
    {
        // A non-positive edge, a blank path or a missing file all return null before any decoding.
        if (edge <= 0 || string.IsNullOrWhiteSpace(imagePath) || !File.Exists(imagePath))
        {
            return null;
        }

        try
        {
            using var source = SkiaImageDecoder.DecodeOriented(imagePath);
            if (source is null || source.Width <= 0 || source.Height <= 0)
            {
                return null;
            }

            // Fit the whole image into the square, letterboxed on white.
            // Mitchell cubic sampling keeps edges sharp when downscaling.
            using var surface = SKSurface.Create(new SKImageInfo(edge, edge, SKColorType.Rgba8888, SKAlphaType.Opaque));
            if (surface is null)
            {
                return null;
            }

            var canvas = surface.Canvas;
            // Clearing to white first fills the letterbox bands, since the surface is opaque.
            canvas.Clear(SKColors.White);

            var sourceW = (float)source.Width;
            var sourceH = (float)source.Height;
            // The smaller scale factor makes the whole image fit, and the leftover axis is
            // centered. Example: a 1000×600 source with edge 500 gives ratio min(0.5, 0.833) =
            // 0.5, drawn 500×300 at (0, 100), with white bands of 100 above and below. Smaller
            // sources are scaled up the same way.
            var ratio = Math.Min((float)edge / sourceW, (float)edge / sourceH);
            var drawW = sourceW * ratio;
            var drawH = sourceH * ratio;
            var drawX = (edge - drawW) / 2f;
            var drawY = (edge - drawH) / 2f;

            using var image = SKImage.FromBitmap(source);
            canvas.DrawImage(
                image,
                SKRect.Create(drawX, drawY, drawW, drawH),
                new SKSamplingOptions(SKCubicResampler.Mitchell));
            canvas.Flush();

            using var snapshot = surface.Snapshot();
            using var encoded = snapshot.Encode(SKEncodedImageFormat.Jpeg, JpegQuality);
            // A failed encode gives null, like the other failure paths.
            return encoded?.ToArray();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or OutOfMemoryException)
        {
            // Photo is best-effort. Caller falls back to a photoless vCard.
            return null;
        }
    }
}
