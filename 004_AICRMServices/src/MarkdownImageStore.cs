/*
 * Stores images pasted into note text in a "markdown" folder under the card image root and returns
 * paths like "markdown/name.png" for the text to keep. Files given by path are copied as they are.
 * Byte data is written unchanged when it starts with the PNG signature and is otherwise re-encoded
 * to PNG with SkiaSharp. Each saved file gets a new timestamp-based name.
 */
using AI_CRM.Core.Services;
using SkiaSharp;

namespace AI_CRM.Services;

/// <summary>
/// Markdown 本文に貼り付けた画像の保存。
/// 画像はアプリの保存場所（<see cref="BusinessCardImagePaths.ImageRoot"/>）の
/// 「markdown」フォルダに置き、Markdown テキストの中には <c>markdown/xxxx.png</c> の相対パスとして残す。
/// </summary>
public static class MarkdownImageStore
{
    /// <summary>
    /// Used both as the folder name and as the path prefix joined with "/", so the stored text
    /// looks the same on every OS.
    /// </summary>
    private const string SubDir = "markdown";

    /// <summary>対応している画像ファイル拡張子。</summary>
    private static readonly string[] SupportedImageExtensions =
        { ".jpg", ".jpeg", ".png", ".gif", ".webp", ".bmp" };

    /// <summary>PNG の先頭シグネチャ。これと一致すれば PNG としてそのまま保存する。</summary>
    private static readonly byte[] PngSignature =
        { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A };

    /// <summary>
    /// Recomputed on every access, so it always follows the current value of ImageRoot.
    /// </summary>
    private static string SaveDir => Path.Combine(BusinessCardImagePaths.ImageRoot, SubDir);

    /// <summary>
    /// Markdown へ挿入できる画像ファイルかどうかを拡張子で返す。
    /// </summary>
    public static bool IsSupportedImageFile(string path)
        => !string.IsNullOrWhiteSpace(path)
            && SupportedImageExtensions.Contains(
                Path.GetExtension(path).ToLowerInvariant());

    /// <summary>
    /// 保存されている相対パス、または絶対パスを解決する。
    /// </summary>
    public static string? ResolvePath(string? relativeOrAbsolute)
        => BusinessCardImagePaths.ResolvePath(relativeOrAbsolute);

    /// <summary>
    /// 任意の画像ファイルを保存場所へコピーする。
    /// 拡張子は元ファイルのものを生かし、拡張子がなければ .png とする。
    /// </summary>
    public static string SaveFromFile(string sourcePath)
    {
        Directory.CreateDirectory(SaveDir);
        var ext = Path.GetExtension(sourcePath);
        if (string.IsNullOrWhiteSpace(ext))
        {
            ext = ".png";
        }
        var fileName = BuildFileName(ext);
        var destPath = Path.Combine(SaveDir, fileName);

        // The name is new on every call, so overwrite only matters if two saves produce the same
        // name.
        File.Copy(sourcePath, destPath, overwrite: true);
        return $"{SubDir}/{fileName}";
    }

    /// <summary>
    /// 画像データを保存場所へ保存し、<c>markdown/xxxx.png</c> の形の相対パスを返す
    /// （PNG 以外は SkiaSharp で PNG へ変換する）。
    /// </summary>
    public static string SaveFromBytes(byte[] imageBytes)
    {
        Directory.CreateDirectory(SaveDir);
        var fileName = BuildFileName(".png");
        var destPath = Path.Combine(SaveDir, fileName);

        if (HasPngSignature(imageBytes))
        {
            File.WriteAllBytes(destPath, imageBytes);
            return $"{SubDir}/{fileName}";
        }

        // A decode failure or an encode failure both surface as ArgumentException with their own
        // message.
        using var bitmap = SKBitmap.Decode(imageBytes)
            ?? throw new ArgumentException("画像として解釈できないデータです。", nameof(imageBytes));
        using var image = SKImage.FromBitmap(bitmap);
        using var png = image.Encode(SKEncodedImageFormat.Png, 100)
            ?? throw new ArgumentException("PNG への変換に失敗しました。", nameof(imageBytes));
        File.WriteAllBytes(destPath, png.ToArray());
        return $"{SubDir}/{fileName}";
    }

    private static bool HasPngSignature(byte[] bytes)
        => bytes.Length >= PngSignature.Length
        && bytes.AsSpan(0, PngSignature.Length).SequenceEqual(PngSignature);

    private static string BuildFileName(string ext)
    {
        // The timestamp part "yyyyMMdd_HHmmss_fff" is 19 characters and is followed by "_".
        // Cutting at 24 keeps the first 4 hex digits of the GUID, so two saves in the same
        // millisecond still differ by chance.
        var raw = $"{DateTime.Now:yyyyMMdd_HHmmss_fff}_{Guid.NewGuid():N}";
        return raw[..24] + ext;
    }
}
