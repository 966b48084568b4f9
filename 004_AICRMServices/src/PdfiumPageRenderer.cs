/*
 * Renders each PDF page to a PNG file in a fresh temporary folder for text recognition, then
 * deletes those folders on request. The PNG paths come back in page order, and the caller must
 * pass them to CleanupTemp on every outcome, since nothing else removes them.
 */
using System.Runtime.InteropServices;
using AI_CRM.Core.Interfaces;
using PDFtoImage;
using SkiaSharp;

namespace AI_CRM.Services;

/// <summary>
/// PDF → PNG をレンダリングする <see cref="IPdfPageRenderer"/> の実装（PDFium / PDFtoImage 経由）。
///
/// 実装メモ:
/// - 一時ディレクトリは per-call で uniq にして、<see cref="CleanupTemp"/> で破棄する。
/// - dpi=300。
/// </summary>
public sealed class PdfiumPageRenderer : IPdfPageRenderer
{
    /// <summary>
    /// PDFium レンダリングは同期 API なので、UI をブロックしないようにバックグラウンドスレッドに
    /// 委譲する。出力先 PNG の絶対パス列は、使用後に呼び出し側で <see cref="CleanupTemp"/> を呼ぶこと。
    /// </summary>
    public async Task<IReadOnlyList<string>> RasterizePagesAsync(
        string pdfPath,
        int width = 1654,
        CancellationToken ct = default)
    {
        // ct is also passed to Task.Run, so a token that is already cancelled stops the work
        // before it starts; after that, it is checked once per page.
        return await Task.Run(() => RasterizePages(pdfPath, width, ct), ct).ConfigureAwait(false);
    }

    private static List<string> RasterizePages(string pdfPath, int width, CancellationToken ct)
    {
        if (!OperatingSystem.IsWindows() && !OperatingSystem.IsMacOS() && !OperatingSystem.IsLinux())
        {
            throw new PlatformNotSupportedException(
                "PDF レンダリングは Windows / macOS / Linux のみサポートします。");
        }

        var results = new List<string>();
        // A new GUID gives each call its own folder, so concurrent calls never share files and one
        // cleanup never touches another call's pages.
        var tempDir = Path.Combine(
            Path.GetTempPath(),
            "AI-CRM",
            "pdf-pages",
            Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(tempDir);
        try
        {
            using var stream = File.OpenRead(pdfPath);
            var pageCount = Conversion.GetPageCount(stream, true, null);

            var opts = new RenderOptions(
                300,
                width,
                null,
                false,
                false,
                true,
                PdfRotation.Rotate0,
                PdfAntiAliasing.All,
                null,
                null,
                false,
                false,
                false);

            for (var p = 0; p < pageCount; p++)
            {
                ct.ThrowIfCancellationRequested();
                // Names are 1-based and zero-padded to three digits: index 0 becomes page_001.png
                // and index 11 becomes page_012.png, so they sort in page order.
                var pageOut = Path.Combine(tempDir, $"page_{p + 1:D3}.png");
                using var fileStream = File.Create(pageOut);
                Conversion.SavePng(fileStream, stream, p, true, null, opts);
                results.Add(pageOut);
            }

            return results;
        }
        catch
        {
            try
            {
                Directory.Delete(tempDir, recursive: true);
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
            throw;
        }
    }

    /// <summary>
    /// 一時ディレクトリ（<see cref="RasterizePagesAsync"/> が作ったもの）を破棄する。呼び出し側は
    /// OCR成功時 / キャンセル時 / 失敗時のすべてで必ず呼ぶこと。
    /// </summary>
    public void CleanupTemp(IEnumerable<string> pagePaths)
    {
        // Deletes the whole parent folder of each path, and pages that share one folder collapse
        // to a single Distinct entry. Paths without a directory are skipped, and IO or permission
        // failures are swallowed, so cleanup never throws for them.
        foreach (var dir in pagePaths.Select(Path.GetDirectoryName).Where(d => !string.IsNullOrEmpty(d)).Distinct())
        {
            try
            {
                if (Directory.Exists(dir!))
                {
                    Directory.Delete(dir!, recursive: true);
                }
            }
            catch (IOException)
            {
                // 削除に失敗しても、ここで throw しない。
            }
            catch (UnauthorizedAccessException)
            {
                // 同上。
            }
        }
    }
}
