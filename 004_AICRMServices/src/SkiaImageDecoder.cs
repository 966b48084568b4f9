/*
 * Shared decode and resize helpers for the card store, the contact photo builder and the scan
 * optimizer. DecodeOriented reads the file through a codec, then bakes the codec's orientation
 * into the pixels with ApplyOrigin, so later crop fractions and sizes refer to an upright image.
 * FitLongEdge computes target dimensions, and ResizeHighQuality performs the resize. Every bitmap
 * returned is owned by the caller.
 */
using SkiaSharp;

namespace AI_CRM.Services;

/// <summary>
/// Shared SkiaSharp image pipeline helpers. Decoding goes through
/// <see cref="SKCodec"/> (rather than <see cref="SKBitmap.Decode(string)"/>) so
/// the EXIF orientation tag is honored.
/// </summary>
internal static class SkiaImageDecoder
{
    /// <summary>
    /// Decodes <paramref name="imagePath"/> and applies the EXIF orientation, so
    /// the returned bitmap is upright. Returns <c>null</c> when the file can't be
    /// read or decoded.
    /// </summary>
    public static SKBitmap? DecodeOriented(string imagePath)
    {
        try
        {
            // A null codec covers unrecognized or unreadable data. OutOfMemoryException is not in
            // the catch filter and propagates; the callers catch it themselves.
            using var codec = SKCodec.Create(imagePath);
            if (codec is null)
            {
                return null;
            }

            var decoded = SKBitmap.Decode(codec);
            if (decoded is null)
            {
                return null;
            }

            // Upright images skip the transform and avoid a second full-size bitmap.
            if (codec.EncodedOrigin == SKEncodedOrigin.TopLeft)
            {
                return decoded;
            }

            var oriented = ApplyOrigin(decoded, codec.EncodedOrigin);
            // The decoded bitmap is freed once the oriented one exists, so only one bitmap reaches
            // the caller.
            decoded.Dispose();
            return oriented;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            return null;
        }
    }

    /// <summary>
    /// Returns a new bitmap with <paramref name="origin"/> rotated/mirrored into
    /// place. For the swap orientations (rotate-90/270) the result is sized
    /// (height x width). The caller owns the returned bitmap.
    /// </summary>
    public static SKBitmap ApplyOrigin(SKBitmap bitmap, SKEncodedOrigin origin)
    {
        // Even the identity case returns a copy, so the result is always separate from the input,
        // which stays owned by the caller.
        if (origin == SKEncodedOrigin.TopLeft)
        {
            return bitmap.Copy();
        }

        var w = bitmap.Width;
        var h = bitmap.Height;
        // These four origins swap width and height, so a 3000×4000 input gets a 4000×3000 target
        // bitmap.
        var swap = origin is SKEncodedOrigin.LeftTop or SKEncodedOrigin.RightTop
            or SKEncodedOrigin.RightBottom or SKEncodedOrigin.LeftBottom;

        var result = new SKBitmap(swap ? h : w, swap ? w : h, bitmap.ColorType, bitmap.AlphaType);
        using var canvas = new SKCanvas(result);

        // Each case sets the canvas transform that maps the source, drawn at (0,0), into the
        // target. The calls apply in the order written, so reordering Translate, Rotate and Scale
        // changes the result.
        switch (origin)
        {
            case SKEncodedOrigin.TopRight:          // mirror horizontally
                canvas.Scale(-1f, 1f, w / 2f, 0f);
                break;
            case SKEncodedOrigin.BottomRight:       // rotate 180
                canvas.RotateDegrees(180f, w / 2f, h / 2f);
                break;
            case SKEncodedOrigin.BottomLeft:        // mirror vertically
                canvas.Scale(1f, -1f, 0f, h / 2f);
                break;
            case SKEncodedOrigin.LeftTop:           // transpose
                canvas.RotateDegrees(90f);
                canvas.Scale(1f, -1f);
                break;
            case SKEncodedOrigin.RightTop:          // rotate 90
                // Rotating 90° about the origin sends x to -y, putting content at negative x; the
                // earlier translate by the source height moves it back into 0..h.
                canvas.Translate(h, 0f);
                canvas.RotateDegrees(90f);
                break;
            case SKEncodedOrigin.RightBottom:       // transverse
                canvas.Scale(-1f, -1f, h / 2f, w / 2f);
                canvas.RotateDegrees(90f);
                canvas.Scale(1f, -1f);
                break;
            case SKEncodedOrigin.LeftBottom:        // rotate 270
                // Rotating -90° sends y to -x, putting content at negative y; the translate by the
                // source width moves it back into 0..w.
                canvas.Translate(0f, w);
                canvas.RotateDegrees(-90f);
                break;
        }

        canvas.DrawBitmap(bitmap, 0f, 0f);
        canvas.Flush();
        return result;
    }

    /// <summary>
    /// Scales (width, height) down so the long edge is at most
    /// <paramref name="maxLongEdge"/>, preserving the aspect ratio.
    /// </summary>
    public static (int Width, int Height) FitLongEdge(int width, int height, int maxLongEdge)
    {
        var longEdge = Math.Max(width, height);
        // The input is returned unchanged when it already fits, including when maxLongEdge equals
        // the long edge.
        if (longEdge <= maxLongEdge)
        {
            return (width, height);
        }

        // Example: 4000×3000 with maxLongEdge 1600 gives ratio 0.4 and 1600×1200. A 4000×1 image
        // would round its short side to 0, so it is floored at 1.
        var ratio = maxLongEdge / (double)longEdge;
        var newWidth = Math.Max(1, (int)Math.Round(width * ratio));
        var newHeight = Math.Max(1, (int)Math.Round(height * ratio));
        return (newWidth, newHeight);
    }

    /// <summary>
    /// High-quality resize using Mitchell-Netravali cubic sampling.
    /// </summary>
    public static SKBitmap ResizeHighQuality(SKBitmap source, int width, int height)
    {
        // The result keeps the source color and alpha type; callers treat a null result from
        // Resize as failure.
        var info = new SKImageInfo(width, height, source.ColorType, source.AlphaType);
        var sampling = new SKSamplingOptions(SKCubicResampler.Mitchell);
        return source.Resize(info, sampling);
    }
}
