/*
 * Reads every QR code in an image with ZXing.Net. The image is decoded upright through
 * SkiaImageDecoder (EXIF orientation applied), so Location is a 0–1 fraction of the same oriented
 * frame the AI's card boxes use, and QrSnsMerger can test a QR's centre against them. The box is
 * the span of the result points ZXing reports (the finder patterns), whose centre is the code's.
 * An unreadable image gives an empty list.
 */
using AI_CRM.Core.Domain.Results;
using AI_CRM.Core.Interfaces;
using SkiaSharp;
using ZXing;

namespace AI_CRM.Services;

/// <summary>画像内の QR コードをすべて読む（ZXing.Net）。</summary>
public sealed class ZXingQrCodeReader : IQrCodeReader
{
    public IReadOnlyList<QrCodeResult> Read(string imagePath)
    {
        using var decoded = SkiaImageDecoder.DecodeOriented(imagePath);
        if (decoded is null) return [];
        using var bitmap = decoded.ColorType == SKColorType.Rgba8888 ? null : decoded.Copy(SKColorType.Rgba8888);
        var pixels = bitmap ?? decoded;

        var reader = new BarcodeReaderGeneric
        {
            Options = { PossibleFormats = [BarcodeFormat.QR_CODE], TryHarder = true },
        };
        var results = reader.DecodeMultiple(new RGBLuminanceSource(pixels.Bytes, pixels.Width, pixels.Height, RGBLuminanceSource.BitmapFormat.RGBA32));
        if (results is null) return [];

        return results
            .Where(r => !string.IsNullOrEmpty(r.Text) && r.ResultPoints is { Length: > 0 })
            .Select(r =>
            {
                var minX = r.ResultPoints.Min(p => p.X);
                var minY = r.ResultPoints.Min(p => p.Y);
                var box = new BoundingBox(
                    minX / pixels.Width,
                    minY / pixels.Height,
                    (r.ResultPoints.Max(p => p.X) - minX) / pixels.Width,
                    (r.ResultPoints.Max(p => p.Y) - minY) / pixels.Height);
                return new QrCodeResult(r.Text, box);
            })
            .ToList();
    }
}
