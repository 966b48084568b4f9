/*
 * Builds and drives a test grid screen over a separate SQLite customer database. InitializeAsync
 * runs once: it migrates and seeds that database on a worker thread, then loads the first page
 * through the same repository the app uses. ApplySort changes the sort column or direction and
 * reloads the page. Every reload opens and disposes its own context. Grid callbacks such as a row
 * double-click or a committed cell edit only rewrite StatusText.
 */
using AI_CRM.Core.Domain.Entities;
using AI_CRM.Core.Domain.Queries;
using AI_CRM.Core.Interfaces;
using AI_CRM.Core.Services;
using AI_CRM.Data;
using AI_CRM.Data.Repositories;
using AI_CRM.Presentation.ViewModels.Base;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using Microsoft.Data.Sqlite;

// DataGrid 本番採用のスパイク用 ViewModel。採用判断（実測）のための使い捨て。
// スパイク専用 DB（spike-datagrid.db）にスキーマを適用し、件数が足りない分は
// 同じスキーマ・同じリポジトリ経由でシードデータを流し込む（本番 DB は触らない）。
namespace AI_CRM.Desktop.ViewModels.Spike;

public partial class DataGridSpikeViewModel : ViewModelBase
{
    private const string SpikeDbFileName = "spike-datagrid.db";

    /// <summary>
    /// PageSize is larger than SeedTotal, so the single page requested with Page = 1 holds every
    /// seeded row. For example, 1200 rows fit inside a page of 2000.
    /// </summary>
    private const int SeedTotal = 1200;
    private const int PageSize = 2000;

    // Database.MigrateAsync と、件数が足りない場合のシード投入を行う。
    private static async Task EnsureSpikeDatabaseAsync()
    {
        // MigrateAsync creates the database file and schema on first use, so the count below never
        // runs against a missing table.
        await using var ctx = CreateSpikeContext();
        await ctx.Database.MigrateAsync();

        // Only active customers are counted. When 1000 or more exist, seeding is skipped entirely.
        var existing = await ctx.Customers.CountAsync(c => c.IsActive);
        if (existing >= 1000)
        {
            return;
        }

        string[] lastNames =
            ["佐藤", "鈴木", "高橋", "田中", "伊藤", "渡辺", "山本", "中村", "小林", "加藤",
             "吉田", "山田", "佐々木", "山口", "松本", "井上", "木村", "林", "斎藤", "清水"];
        string[] firstNames =
            ["太郎", "花子", "健一", "美咲", "大輔", "彩", "翔太", "結衣", "拓也", "陽菜",
             "誠", "恵", "直樹", "千尋", "亮", "真由美", "智也", "楓", "康弘", "沙織"];
        string[] companies =
            ["株式会社シクミル", "エニシ商事株式会社", "合同会社ミライ製作所", "株式会社アオゾラ企画",
             "ヤマト精機株式会社", "株式会社ハナミズキ", "サクラ物産株式会社", "株式会社ツバキ設計",
             "ヒカリ電装株式会社", "株式会社カワセミ運輸", "イロハ食品株式会社", "株式会社トンボ印刷",
             "ナナカマド興業株式会社", "株式会社スズラン薬品", "アカツキ建設株式会社", "株式会社フジミ商会",
             "コハク技研株式会社", "株式会社ミナモト水産", "アスナロ電機株式会社", "株式会社ホシゾラ観光",
             "ワカバ商事株式会社", "株式会社クレナイ製菓", "ミドリノ環境株式会社", "株式会社シラカバ物流",
             "オリオン精密株式会社"];
        string[] segments = ["見込み客", "既存顧客", "代理店", "パートナー", "休眠"];

        // 決定論的に生成する架空データ。既存データがある場合は不足分だけ補充する。
        var baseDate = new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        // Tops the table up to SeedTotal. With 300 active rows, 900 customers are added.
        var toAdd = SeedTotal - existing;
        var customers = new List<Customer>(toAdd);
        // The last name cycles every 20 rows and the first name advances every 20 rows, giving 400
        // distinct name pairs. For example, n = 25 gives lastNames[5] and firstNames[1].
        // LastContactedAt steps back 0 to 399 days from baseDate.
        for (var n = 0; n < toAdd; n++)
        {
            var customer = new Customer
            {
                LastName = lastNames[n % lastNames.Length],
                FirstName = firstNames[(n / lastNames.Length) % firstNames.Length],
                Company = companies[n % companies.Length],
                Segment = segments[n % segments.Length],
                LastContactedAt = baseDate.AddDays(-(n % 400)),
                Memo = "DataGrid スパイク用シードデータ",
            };
            // Each customer gets exactly one primary address numbered n + 1, padded to four digits
            // (user0001, user0002, and so on).
            customer.EmailAddresses.Add(new EmailAddress
            {
                Value = $"user{n + 1:D4}@example.jp",
                IsPrimary = true,
            });
            customers.Add(customer);
        }

        // All generated rows are written in a single SaveChangesAsync call.
        ctx.Customers.AddRange(customers);
        await ctx.SaveChangesAsync();
    }

    /// <summary>
    /// Returns a new context on every call, and the caller owns its disposal.
    /// </summary>
    private static AppDbContext CreateSpikeContext()
    {
        var dbPath = Path.Combine(AppDataPath.GetDir(), SpikeDbFileName);
        var options = new DbContextOptionsBuilder<AppDbContext>()
            .UseSqlite($"Data Source={dbPath}")
            .Options;
        return new AppDbContext(options);
    }

    /// <summary>
    /// Sort columns without a label here fall back to the enum member's name.
    /// </summary>
    private static string SortColumnDisplayName(CustomerSortColumn column) => column switch
    {
        CustomerSortColumn.FullName => "姓",
        CustomerSortColumn.Company => "会社名",
        CustomerSortColumn.Segment => "セグメント",
        _ => column.ToString(),
    };

    [ObservableProperty]
    private IReadOnlyList<SpikeCustomerRow> _items = Array.Empty<SpikeCustomerRow>();
    [ObservableProperty]
    private int _totalCount;
    [ObservableProperty]
    private string _statusText = "読み込み中…";

    /// <summary>
    /// Changing either sort field raises a change notification for SortStateText, which reads both.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SortStateText))]
    private CustomerSortColumn _sortColumn;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SortStateText))]
    private bool _sortDescending;

    public string SortStateText =>
        $"{SortColumnDisplayName(SortColumn)} {(SortDescending ? "降順" : "昇順")}";

    // 短い入力テキストボックス（IME 確定の再現が主目的）。
    [ObservableProperty]
    private string _imeText = string.Empty;

    // 列表示切替用チェックボックス（初期値 true = 全列表示）。
    [ObservableProperty]
    private bool _showLastName = true;
    [ObservableProperty]
    private bool _showFirstName = true;
    [ObservableProperty]
    private bool _showCompany = true;
    [ObservableProperty]
    private bool _showSegment = true;
    [ObservableProperty]
    private bool _showEmail = true;

    /// <summary>
    /// Set before any awaited work, so concurrent or later calls return immediately, even when
    /// initialization failed.
    /// </summary>
    private bool _initialized;

    public async Task InitializeAsync()
    {
        if (_initialized)
        {
            return;
        }

        _initialized = true;
        IsBusy = true;
        try
        {
            // Migration and seeding run on a thread-pool thread. ReloadAsync is awaited on the
            // caller's context, so the property updates it makes happen there.
            await Task.Run(EnsureSpikeDatabaseAsync);
            await ReloadAsync();
        }
        catch (Exception ex) when (ex is IOException or InvalidOperationException or DbUpdateException or SqliteException)
        {
            // Only the listed exception types are turned into a status message. Any other
            // exception propagates to the caller.
            StatusText = $"初期化エラー: {ex.Message}";
        }
        finally
        {
            IsBusy = false;
        }
    }

    // 同じ列なら昇順/降順を切り替え、別の列なら昇順でソートし直す（サーバー側ソート）。
    public void ApplySort(CustomerSortColumn column)
    {
        // Clicking Company while sorted by Company ascending switches to descending. Clicking
        // LastName instead switches to LastName ascending.
        if (SortColumn == column)
        {
            SortDescending = !SortDescending;
        }
        else
        {
            SortColumn = column;
            SortDescending = false;
        }

        // Fire-and-forget: SafeReloadAsync catches the reload errors it recognises, so the
        // discarded task does not fault silently for those.
        _ = SafeReloadAsync();
    }

    /// <summary>
    /// Generates OpenDetailCommand. A null row is ignored.
    /// </summary>
    [RelayCommand]
    private void OpenDetail(SpikeCustomerRow row)
    {
        if (row is null)
        {
            return;
        }

        StatusText = $"行ダブルクリック → OpenDetailCommand 発火: {row.LastName} {row.FirstName}（Id={row.Id}）";
    }

    /// <summary>
    /// Only reports the committed value. Nothing is written to the database.
    /// </summary>
    public void NotifyCellEditCommitted(string columnHeader, string committedText)
    {
        StatusText = $"セル編集確定: 「{columnHeader}」= \"{committedText}\"（IME 確定文字列が行モデルへ反映）";
    }

    private async Task SafeReloadAsync()
    {
        try
        {
            await ReloadAsync();
        }
        catch (Exception ex) when (ex is InvalidOperationException or SqliteException)
        {
            StatusText = $"再読み込みエラー: {ex.Message}";
        }
    }

    private async Task ReloadAsync()
    {
        // The context is disposed when the method ends, so the rows are materialised into
        // SpikeCustomerRow objects before that happens.
        await using var ctx = CreateSpikeContext();
        ICustomerRepository repository = new CustomerRepository(ctx);
        var query = new CustomerSearchQuery
        {
            Page = 1,
            PageSize = PageSize,
            SortColumn = SortColumn,
            SortDescending = SortDescending,
        };

        // The count and the page are fetched as two separate queries built from the same query
        // object.
        TotalCount = await repository.CountAsync(query);
        var customers = await repository.SearchAsync(query);
        // Items is replaced with a new list rather than mutated, so setting it raises a single
        // property change for the grid. Email prefers the primary address, then the first address,
        // then an empty string.
        Items = customers
            .Select(c => new SpikeCustomerRow
            {
                Id = c.Id,
                LastName = c.LastName,
                FirstName = c.FirstName,
                Company = c.Company,
                Segment = c.Segment,
                Email = c.EmailAddresses.FirstOrDefault(e => e.IsPrimary)?.Value
                    ?? c.EmailAddresses.FirstOrDefault()?.Value
                    ?? string.Empty,
            })
            .ToList();

        StatusText =
            $"読み込み完了: {Items.Count} 件表示 / 全 {TotalCount} 件（サーバー側ソート: {SortStateText}）";
    }
}
