/*
 * Builds the list shown by a Markdown preview screen: a fixed syntax sample always comes first,
 * followed by up to five of the newest meeting records read from the local SQLite database.
 * InitializeAsync runs once. It loads the database part on a thread-pool thread, then publishes
 * Items, selects the first entry and sets a status line. Selecting an entry copies its Markdown
 * into CurrentMarkdown, the source for the viewer. A missing database or a SQLite or I/O error
 * only shrinks the list to the sample and changes the status text.
 */
using AI_CRM.Core.Domain.Entities;
using AI_CRM.Core.Services;
using AI_CRM.Data;
using AI_CRM.Presentation.ViewModels.Base;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.EntityFrameworkCore;
using System.Text;

namespace AI_CRM.Desktop.ViewModels.Spike;

/// <summary>スパイク画面（捨て画面）の VM。</summary>
public partial class MarkdownSpikeViewModel : ViewModelBase
{
    // 決定版サンプル: WPF レンダラが対応する記法 + ギャップ確認用の記法。
    private static string BuildSyntaxSampleMarkdown()
    {
        // Each AppendLine adds a newline, and the empty AppendLine calls end blocks so that
        // headings, lists, quotes and the code fence parse as separate elements.
        var sb = new StringBuilder();
        sb.AppendLine("# 見出し1（H1）");
        sb.AppendLine("## 見出し2（H2）");
        sb.AppendLine("### 見出し3（H3。WPF 版は H3 以降同サイズ）");
        sb.AppendLine();
        sb.AppendLine("通常の段落。**太字** と *斜体* と `インラインコード` を含む。");
        // The two trailing spaces make a hard line break inside the paragraph rather than starting
        // a new paragraph.
        sb.AppendLine("行末2スペースの改行  ");
        sb.AppendLine("→ 同じ段落内の2行目。");
        sb.AppendLine();
        sb.AppendLine("[外部リンク（クリックで既定ブラウザ）](https://vendor-site.example) ／ 自動リンク: <https://example.com>");
        sb.AppendLine();
        sb.AppendLine("- 箇条書き 1");
        sb.AppendLine("- 箇条書き 2");
        sb.AppendLine("  - 入れ子の箇条書き");
        sb.AppendLine();
        sb.AppendLine("1. 番号付きリスト 1");
        sb.AppendLine("2. 番号付きリスト 2");
        sb.AppendLine();
        sb.AppendLine("> 引用ブロック 1行目");
        sb.AppendLine("> 引用ブロック 2行目");
        sb.AppendLine();
        sb.AppendLine("---");
        sb.AppendLine();
        sb.AppendLine("```");
        sb.AppendLine("フェンスコードブロック");
        sb.AppendLine("SELECT * FROM MeetingRecords;");
        sb.AppendLine("```");
        sb.AppendLine();
        sb.AppendLine("## ローカル画像（MarkdownImageStore 形式）");
        sb.AppendLine();
        // Looks only in the markdown subfolder of the image root and takes the first file the
        // enumeration yields; that order is not sorted.
        var markdownImageDir = Path.Combine(BusinessCardImagePaths.ImageRoot, "markdown");
        string? imageFile = Directory.Exists(markdownImageDir)
            ? Directory.EnumerateFiles(markdownImageDir).FirstOrDefault()
            : null;
        if (imageFile is not null)
        {
            // The embedded path is relative to the image root and uses a forward slash; for
            // example, a file named a.png gives markdown/a.png.
            var relativePath = "markdown/" + Path.GetFileName(imageFile);
            sb.AppendLine($"本文にはこの相対パスが埋め込まれる → `{relativePath}`");
            sb.AppendLine();
            sb.AppendLine($"![商談メモ画像]({relativePath})");
        }
        else
        {
            sb.AppendLine("（ImageRoot/markdown に既存画像がないため相対パス画像の実表示は省略）");
        }
        sb.AppendLine();
        // Uses a file name that is expected to be absent, so the preview shows how a broken image
        // reference renders.
        sb.AppendLine("存在しないパスのフォールバック確認: ![読めない画像](markdown/not-found.png)");
        sb.AppendLine();
        sb.AppendLine("---");
        sb.AppendLine();
        sb.AppendLine("## ギャップ確認（WPF 版レンダラ非対応の記法）");
        sb.AppendLine();
        sb.AppendLine("以下は WPF 版（Markdig 既定パイプライン）ではプレーンテキスト扱いになる記法。");
        sb.AppendLine("Markdown.Avalonia での表示を確認する:");
        sb.AppendLine();
        sb.AppendLine("| 項目 | 内容 |");
        sb.AppendLine("|------|------|");
        sb.AppendLine("| 表   | パイプテーブル |");
        sb.AppendLine("| 状態 | WPF=素テキスト / Avalonia=? |");
        sb.AppendLine();
        sb.AppendLine("~~取り消し線~~ ／ HTML タグ: <b>bold</b>");
        return sb.ToString();
    }

    [ObservableProperty]
    private IReadOnlyList<SpikeMemoItem> _items = Array.Empty<SpikeMemoItem>();

    [ObservableProperty]
    private SpikeMemoItem? _selectedItem;

    /// <summary>MarkdownViewer の Markdown ソース。</summary>
    [ObservableProperty]
    private string _currentMarkdown = string.Empty;

    [ObservableProperty]
    private string _statusText = "読み込み中…";

    /// <summary>
    /// Set before any await, so a second call, even one made while the first is still loading,
    /// returns at once without reloading or resetting the selection.
    /// </summary>
    private bool _initialized;

    /// <summary>画面初期化。実 MeetingRecord が読めない場合でも作り込みサンプルは表示する（非ブロッキング）。</summary>
    public async Task InitializeAsync()
    {
        if (_initialized)
            return;
        _initialized = true;

        IsBusy = true;
        try
        {
            // The sample entry is always at index 0, which is what gets selected below.
            var items = new List<SpikeMemoItem>
            {
                new()
                {
                    Header = "📝 記法サンプル",
                    SubHeader = "WPF レンダラ対応記法＋ギャップ確認",
                    Markdown = BuildSyntaxSampleMarkdown()
                }
            };

            // Task.Run moves opening the database and running the query off the calling thread;
            // the properties below are assigned only after the await completes.
            var (realItems, status) = await Task.Run(LoadRealMeetingRecordsAsync);
            items.AddRange(realItems);

            Items = items;
            SelectedItem = items[0];
            StatusText = status;
        }
        finally
        {
            // In finally so the busy flag clears even if the load throws; such an exception
            // reaches the caller, and _initialized stays true, so later calls do not retry.
            IsBusy = false;
        }
    }

    /// <summary>
    /// A null selection clears the viewer to an empty string.
    /// </summary>
    partial void OnSelectedItemChanged(SpikeMemoItem? value)
        => CurrentMarkdown = value?.Markdown ?? string.Empty;

    private const int RealMemoCount = 5;

    // 実 AppDbContext は AsNoTracking のリードオンリー取得のみ。ConnectionString の
    // Mode=ReadOnly は読み取り専用で、DB を誤って書き換えない保険として重ねている（実データ汚染回避）。
    private static async Task<(List<SpikeMemoItem> Items, string Status)> LoadRealMeetingRecordsAsync()
    {
        var dbPath = Path.Combine(AppDataPath.GetDir(), "aicrm.db");
        // A missing file is reported through the status text and an empty list, so the caller
        // still shows the sample.
        if (!File.Exists(dbPath))
            return ([], $"本番 DB が見つかりません: {dbPath}（記法サンプルのみ表示）");

        try
        {
            var optionsBuilder = new DbContextOptionsBuilder<AppDbContext>();
            // Mode=ReadOnly opens the file without write access; Pooling=False means no pooled
            // connection keeps the file open after the context is disposed.
            optionsBuilder.UseSqlite($"Data Source={dbPath};Mode=ReadOnly;Pooling=False");
            await using var context = new AppDbContext(optionsBuilder.Options);
            // Newest meetings come first, and Id breaks ties between equal MeetingAt values so the
            // five picked are deterministic. Include loads Customer for the subheader, and
            // AsNoTracking keeps no change-tracking state.
            var records = await context.MeetingRecords.AsNoTracking()
                .Include(m => m.Customer)
                .OrderByDescending(m => m.MeetingAt)
                .ThenByDescending(m => m.Id)
                .Take(RealMemoCount)
                .ToListAsync();
            // A blank title becomes a placeholder, and the subheader ends with the record Id; for
            // example, Id 42 gives (Id=42).
            var items = records.Select(m => new SpikeMemoItem
            {
                Header = string.IsNullOrWhiteSpace(m.Title) ? "（無題）" : m.Title,
                SubHeader = $"{FormatCustomerName(m)}／{m.MeetingAt:yyyy/MM/dd}（Id={m.Id}）",
                Markdown = m.MarkdownBody
            }).ToList();
            return (items, $"実 DB の商談メモ {items.Count} 件を読み込み（aicrm.db 読み取り専用接続）");
        }
        catch (Microsoft.Data.Sqlite.SqliteException ex)
        {
            // Only SQLite and I/O errors become a status message; any other exception propagates
            // out of InitializeAsync.
            return ([], $"本番 DB の読み取りに失敗: {ex.Message}（記法サンプルのみ表示）");
        }
        catch (IOException ex)
        {
            return ([], $"本番 DB の読み取りに失敗: {ex.Message}（記法サンプルのみ表示）");
        }
    }

    private static string FormatCustomerName(MeetingRecord record)
    {
        var customer = record.Customer;
        // A record whose Customer was not loaded falls back to showing the customer Id.
        if (customer is null)
            return $"顧客Id={record.CustomerId}";
        // Joins last and first name with a space and trims, so a missing part leaves no stray
        // space; for example, LastName Sato with an empty FirstName gives Sato. If both are blank,
        // the Id fallback applies.
        var name = $"{customer.LastName} {customer.FirstName}".Trim();
        return string.IsNullOrWhiteSpace(name) ? $"顧客Id={record.CustomerId}" : name;
    }
}
