/*
 * Stores and previews business-card crops taken from a source scan. SaveCropped and
 * CreateCroppedPreview both decode the source upright with SkiaImageDecoder, then pad and clamp
 * the fractional bounding box with CropWithPadding, then encode. SaveCropped writes into a
 * per-customer folder under ImageRoot and returns a forward-slash path relative to that root. The
 * preview goes to a temp folder as PNG. When cropping is impossible, SaveCropped copies the source
 * file unchanged, so a readable source always leaves a file behind. Only files whose extensions
 * are in SupportedImageExtensions are ever decoded.
 */
using AI_CRM.Core.Domain.Results;
using AI_CRM.Core.Interfaces;
using AI_CRM.Core.Services;
using SkiaSharp;

namespace AI_CRM.Services;

/// <summary>
/// Saves the cropped business-card image under the business-card image root,
/// one folder per customer. Decoding goes through <see cref="SkiaImageDecoder"/>,
/// the same pipeline <see cref="SkiaScanImageOptimizer"/> uses.
/// </summary>
public sealed class SkiaBusinessCardImageStore : IBusinessCardImageStore
{
    private const int JpegQuality = 90;

    /// <summary>
    /// Compared against the lower-cased extension in IsSupportedImage, so ".JPG" also matches; any
    /// other extension skips decoding entirely.
    /// </summary>
    private static readonly string[] SupportedImageExtensions = [".jpg", ".jpeg", ".png", ".gif", ".webp"];

    public string ImageRoot => BusinessCardImagePaths.ImageRoot;

    public string ResolvePath(string relativeOrAbsolute)
        => BusinessCardImagePaths.ResolvePath(relativeOrAbsolute);

    public string SaveCropped(string sourcePath, int customerId, BoundingBox box)
    {
        // The folder name is the customer id as text, so customer 42 gets ImageRoot/42.
        // CreateDirectory does nothing when the folder already exists.
        var customerDir = Path.Combine(ImageRoot, customerId.ToString());
        Directory.CreateDirectory(customerDir);
        var ext = Path.GetExtension(sourcePath);

        // Try the padded crop pipeline first. Any failure (unsupported image,
        // decoder error) falls through to the legacy File.Copy path so the
        // business card always keeps some image on disk.
        if (box is not null && box.Width > 0 && box.Height > 0 && IsSupportedImage(sourcePath)
            && TryEncodeCropped(sourcePath, box, ext) is var cropped
            && cropped is not null)
        {
            // TryEncodeCropped returns the bytes plus the extension actually used, which can
            // differ from the source: a .gif or .webp source is saved as .png.
            var (bytes, encodedExt) = cropped.Value;
            // Millisecond timestamp file names keep repeated saves for one customer apart; local
            // time is used.
            var croppedFileName = $"{DateTime.Now:yyyyMMdd_HHmmss_fff}{encodedExt}";
            var croppedDest = Path.Combine(customerDir, croppedFileName);
            File.WriteAllBytes(croppedDest, bytes);
            // Relative to ImageRoot with forward slashes, e.g. "42/<timestamp>.png", whatever the
            // platform's separator.
            return ToRootRelative(croppedDest);
        }

        // The fallback keeps the source extension as it is, including its case, since nothing is
        // re-encoded.
        var fileName = $"{DateTime.Now:yyyyMMdd_HHmmss_fff}{ext}";
        var dest = Path.Combine(customerDir, fileName);
        // overwrite: true only matters if two saves land in the same millisecond. A missing source
        // or an IO failure here is not caught and reaches the caller.
        File.Copy(sourcePath, dest, overwrite: true);
        return ToRootRelative(dest);
    }

    /// <summary>
    /// Renders the cropped business card to a temp PNG file so the UI can show a preview before
    /// the user saves. Unlike <see cref="SaveCropped"/> this never writes under the image root
    /// and always returns a lossless PNG. Returns the source path itself when the crop box is
    /// unusable, the image type is unsupported or the source can't be decoded, and <c>null</c>
    /// when the source file is missing or reading it fails.
    /// </summary>
    public string? CreateCroppedPreview(string sourcePath, BoundingBox box, int maxWidth = 0)
    {
        // A missing file is the only case reported as null up front; unusable crop input below
        // returns the source path instead.
        if (string.IsNullOrWhiteSpace(sourcePath) || !File.Exists(sourcePath))
        {
            return null;
        }

        if (box is null || box.Width <= 0 || box.Height <= 0 || !IsSupportedImage(sourcePath))
        {
            return sourcePath;
        }

        try
        {
            // DecodeOriented returns null for unreadable data but does not catch
            // OutOfMemoryException, so the catch at the end of this method handles that.
            using var source = SkiaImageDecoder.DecodeOriented(sourcePath);
            if (source is null || source.Width <= 0 || source.Height <= 0)
            {
                return sourcePath;
            }

            using var cropped = CropWithPadding(source, box);
            if (cropped is null)
            {
                return sourcePath;
            }

            SKBitmap toEncode = cropped;
            SKBitmap? resized = null;
            // A maxWidth of zero or less disables resizing, and only crops wider than the limit
            // shrink, with height following the aspect ratio. Example: a 540×259 crop with
            // maxWidth 300 gets height round(259·300/540) = round(143.9) = 144, floored at 1.
            if (maxWidth > 0 && cropped.Width > maxWidth)
            {
                var newHeight = Math.Max(1, (int)Math.Round(cropped.Height * (double)maxWidth / cropped.Width));
                resized = SkiaImageDecoder.ResizeHighQuality(cropped, maxWidth, newHeight);
                // If the resize yields null, the full-size crop is encoded instead.
                if (resized is not null)
                {
                    toEncode = resized;
                }
            }

            try
            {
                using var image = SKImage.FromBitmap(toEncode);
                using var encoded = image.Encode(SKEncodedImageFormat.Png, 100);
                if (encoded is null)
                {
                    return sourcePath;
                }

                // Each preview gets a new GUID name in this temp folder; nothing here deletes
                // earlier previews.
                var dir = Path.Combine(Path.GetTempPath(), "AI-CRM", "previews");
                Directory.CreateDirectory(dir);
                var destPath = Path.Combine(dir, $"{Guid.NewGuid():N}.png");
                File.WriteAllBytes(destPath, encoded.ToArray());
                return destPath;
            }
            finally
            {
                // Only resized is disposed here; cropped has its own using declaration, and
                // toEncode just refers to one of the two.
                resized?.Dispose();
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or OutOfMemoryException)
        {
            return null;
        }
    }

    private static (byte[] Bytes, string Extension)? TryEncodeCropped(string sourcePath, BoundingBox box, string ext)
    {
        try
        {
            using var source = SkiaImageDecoder.DecodeOriented(sourcePath);
            if (source is null || source.Width <= 0 || source.Height <= 0)
            {
                return null;
            }

            using var cropped = CropWithPadding(source, box);
            if (cropped is null)
            {
                return null;
            }

            // Lossless inputs (PNG/GIF/WebP) are re-encoded as PNG,
            // everything else as JPEG.
            var (format, encodeQuality, encodeExt) = SelectEncoding(ext);

            using var image = SKImage.FromBitmap(cropped);
            using var encoded = image.Encode(format, encodeQuality);
            // A null encode result becomes null, which sends SaveCropped to the File.Copy
            // fallback.
            return encoded is null ? null : (encoded.ToArray(), encodeExt);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or OutOfMemoryException)
        {
            return null;
        }
    }

    /// <summary>
    /// Expands the bounding box by 4% of its size on each side, clamps it to the
    /// image and copies that region into a fresh bitmap with the source pixel format.
    /// </summary>
    private static SKBitmap? CropWithPadding(SKBitmap bitmap, BoundingBox box)
    {
        // Box coordinates are fractions of the image size and are multiplied by these pixel
        // dimensions.
        var sourceWidth = bitmap.Width;
        var sourceHeight = bitmap.Height;

        // Padding is 4% of the box's own size on each side. Example on a 1000×800 image with box
        // X=0.1, Y=0.2, W=0.5, H=0.3: padX=0.02 and padY=0.012. That gives left=80,
        // top=round(150.4)=150, width=round(0.54·1000)=540 and
        // height=round(0.324·800)=round(259.2)=259.
        var padX = box.Width * 0.04;
        var padY = box.Height * 0.04;

        var x1 = box.X - padX;
        var y1 = box.Y - padY;
        var x2 = box.X + box.Width + padX;
        var y2 = box.Y + box.Height + padY;

        var pixelLeft = (int)Math.Round(x1 * sourceWidth);
        var pixelTop = (int)Math.Round(y1 * sourceHeight);
        var pixelWidth = (int)Math.Round((x2 - x1) * sourceWidth);
        var pixelHeight = (int)Math.Round((y2 - y1) * sourceHeight);

        // Width and height lose any part before the left or top edge, left and top are clamped
        // into the image, then width and height are cut so the region ends at the right or bottom
        // edge at most. A region lying wholly outside leaves a width or height below 1 and yields
        // null.
        pixelWidth += Math.Min(pixelLeft, 0);
        pixelHeight += Math.Min(pixelTop, 0);
        pixelLeft = Math.Clamp(pixelLeft, 0, sourceWidth);
        pixelTop = Math.Clamp(pixelTop, 0, sourceHeight);
        if (pixelLeft + pixelWidth > sourceWidth) pixelWidth = sourceWidth - pixelLeft;
        if (pixelTop + pixelHeight > sourceHeight) pixelHeight = sourceHeight - pixelTop;
        if (pixelWidth < 1 || pixelHeight < 1)
        {
            return null;
        }

        // The new bitmap keeps the source color and alpha type; the caller owns it and disposes
        // it.
        var cropped = new SKBitmap(pixelWidth, pixelHeight, bitmap.ColorType, bitmap.AlphaType);
        using (var canvas = new SKCanvas(cropped))
        {
            canvas.DrawBitmap(
                bitmap,
                new SKRect(pixelLeft, pixelTop, pixelLeft + pixelWidth, pixelTop + pixelHeight),
                new SKRect(0, 0, pixelWidth, pixelHeight));
            canvas.Flush();
        }

        return cropped;
    }

    /// <summary>
    /// The extension is matched lower-cased, but the JPEG branch returns it in its original case,
    /// so ".JPG" stays ".JPG"; an empty extension becomes ".jpg".
    /// </summary>
    private static (SKEncodedImageFormat Format, int Quality, string Extension) SelectEncoding(string ext)
        => ext.ToLowerInvariant() switch
        {
            ".png" => (SKEncodedImageFormat.Png, 100, ".png"),
            ".gif" => (SKEncodedImageFormat.Png, 100, ".png"),
            ".webp" => (SKEncodedImageFormat.Png, 100, ".png"),
            _ => (SKEncodedImageFormat.Jpeg, JpegQuality, string.IsNullOrEmpty(ext) ? ".jpg" : ext),
        };

    private static bool IsSupportedImage(string path)
    {
        var ext = Path.GetExtension(path).ToLowerInvariant();
        return SupportedImageExtensions.Contains(ext);
    }

    /// <summary>
    /// Backslashes are replaced so stored paths have the same form on every platform.
    /// </summary>
    private string ToRootRelative(string absolutePath)
        => Path.GetRelativePath(ImageRoot, absolutePath).Replace('\\', '/');
}
