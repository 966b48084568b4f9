/*
 * The outside programs the stand-in reads with: Debian's tesseract-ocr (Japanese and English data)
 * turns an image into text lines with their boxes, and Debian's kakasi gives katakana readings of
 * Japanese names.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace AI_CRM.Stubs.WebApi;

/// <summary>OCR で読んだ 1 行と、その画像上の枠（画素）。</summary>
public sealed record OcrLine(string Text, double Left, double Top, double Right, double Bottom)
{
    public double Height => Bottom - Top;
}

/// <summary>1 枚の画像の読み取り結果。</summary>
public sealed record OcrPage(List<OcrLine> Lines, double Width, double Height);

public static class Ocr
{
    private static readonly Dictionary<string, string> Extensions = new()
    {
        ["image/jpeg"] = ".jpg", ["image/png"] = ".png", ["image/gif"] = ".gif", ["image/webp"] = ".webp", ["image/tiff"] = ".tif",
    };

    /// <summary>
    /// 画像を tesseract で読み、単語を行ごとにまとめる（縦の範囲は tesseract の行の枠、横は単語の枠から）。
    /// 単語の間の空白は tesseract の文章出力に従い、行の高さの 2.5 倍を超える間隔では別の行にする。文字も数字も無い行（罫線などの読み違い）は捨てる。
    /// </summary>
    public static async Task<OcrPage> ReadAsync(byte[] image, string mediaType)
    {
        if (!Extensions.TryGetValue(mediaType, out var ext)) throw new ScanError(400, "invalid_media_type");
        var file = Path.Combine(Path.GetTempPath(), $"aicrm-scan-{Guid.NewGuid():N}");
        await File.WriteAllBytesAsync(file + ext, image);
        string tsv, plain;
        try
        {
            await RunAsync("tesseract", [file + ext, file, "-l", "jpn+eng", "txt", "tsv"], null);
            (tsv, plain) = (await File.ReadAllTextAsync(file + ".tsv"), await File.ReadAllTextAsync(file + ".txt"));
        }
        finally { foreach (var f in new[] { ext, ".tsv", ".txt" }) File.Delete(file + f); }

        double width = 0, height = 0;
        var lines = new List<OcrLine>();
        StringBuilder? text = null;
        double left = 0, right = 0, lineTop = 0, lineHeight = 0;
        var cursor = 0;
        void Flush()
        {
            if (text is not null && text.ToString().Any(char.IsLetterOrDigit)) lines.Add(new OcrLine(text.ToString(), left, lineTop, right, lineTop + lineHeight));
            text = null;
        }
        foreach (var row in tsv.Split('\n').Skip(1))
        {
            var c = row.TrimEnd('\r').Split('\t');
            if (c.Length < 12) continue;
            double N(int i) => double.Parse(c[i], CultureInfo.InvariantCulture);
            switch (c[0])
            {
                case "1": (width, height) = (N(8), N(9)); break;
                case "4": Flush(); (lineTop, lineHeight) = (N(7), N(9)); break;
                case "5" when !string.IsNullOrWhiteSpace(c[11]):
                    var word = c[11].Trim();
                    // 列をまたいでつながった行（隣り合う名刺・表のセル）は大きな間隔で分ける。
                    if (text is not null && N(6) - right > lineHeight * 2.5) Flush();
                    if (text is null) { text = new(); (left, right) = (N(6), N(6) + N(8)); }
                    else
                    {
                        var at = plain.IndexOf(word, cursor, StringComparison.Ordinal);
                        if (at < 0 ? N(6) - right > lineHeight * 0.35 : plain[cursor..at].Contains(' ')) text.Append(' ');
                        right = Math.Max(right, N(6) + N(8));
                    }
                    text.Append(word);
                    cursor = plain.IndexOf(word, cursor, StringComparison.Ordinal) is var found and >= 0 ? found + word.Length : cursor;
                    break;
            }
        }
        Flush();
        return new OcrPage(lines, width, height);
    }

    /// <summary>名前の読みをカタカナで返す（kakasi）。日本語でない名前・読めなかった名前は空文字。</summary>
    public static async Task<List<string>> KanaAsync(IReadOnlyList<string> names)
    {
        var japanese = new Regex(@"^[\p{IsCJKUnifiedIdeographs}\p{IsHiragana}\p{IsKatakana}々ー・\s]+$");
        if (!names.Any(n => japanese.IsMatch(n))) return names.Select(_ => "").ToList();
        var input = string.Join('\n', names.Select(n => japanese.IsMatch(n) ? n.Replace('\n', ' ') : "")) + "\n";
        var output = (await RunAsync("kakasi", ["-JK", "-HK", "-i", "utf8", "-o", "utf8"], input)).Split('\n');
        return names.Select((_, i) => i < output.Length && Regex.IsMatch(output[i], @"^[\p{IsKatakana}ー・ ]+$") ? output[i].Trim() : "").ToList();
    }

    private static async Task<string> RunAsync(string program, string[] args, string? input)
    {
        var start = new ProcessStartInfo(program)
        {
            RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
            StandardOutputEncoding = Encoding.UTF8, StandardInputEncoding = new UTF8Encoding(false),
        };
        foreach (var a in args) start.ArgumentList.Add(a);
        Process process;
        try { process = Process.Start(start)!; }
        catch (Win32Exception) { throw new ScanError(500, "upstream_error", $"{program} がインストールされていません。"); }
        using (process)
        {
            await process.StandardInput.WriteAsync(input ?? "");
            process.StandardInput.Close();
            var output = process.StandardOutput.ReadToEndAsync();
            var error = await process.StandardError.ReadToEndAsync();
            await process.WaitForExitAsync();
            if (process.ExitCode != 0) throw new ScanError(502, "upstream_error", $"{program}: {error.Trim()}");
            return await output;
        }
    }
}
