/*
 * Turns audit log entries into display rows for a paged, filtered screen. The selected table, the
 * date range and the current page go into one query. A count and a page fetch then run against the
 * repository at the same time, and each entry is mapped to a row with readable table and column
 * names. Searching and the first load reset to page 1, while Prev and Next move one page and query
 * again. CurrentPage and TotalCount drive PageLabel and whether the paging commands are enabled.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using AI_CRM.Core.Domain.Enums;
using AI_CRM.Core.Domain.Queries;
using AI_CRM.Core.Interfaces;
using AI_CRM.Presentation.ViewModels.Base;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace AI_CRM.Presentation.ViewModels.Settings;

/// <summary>
/// 一覧の1行。変更前/後を含めた生の<see cref="AI_CRM.Core.Domain.Entities.AuditLog"/>
/// ではなく、画面表示用に整形した値だけを持つ。
/// </summary>
public sealed class AuditLogRowVm
{
    public string TimestampText { get; init; } = string.Empty;
    public string UserName { get; init; } = string.Empty;
    public string DeviceName { get; init; } = string.Empty;
    public string EntityText { get; init; } = string.Empty;
    public string ActionText { get; init; } = string.Empty;
    public string ChangedText { get; init; } = string.Empty;
}

/// <summary>
/// 絞り込み欄のマスタ「対象テーブル」1件。<c>EntityType</c>にnullを渡すと
/// （先頭の「(すべて)」の行）テーブルでの絞り込みなしになる。
/// </summary>
public sealed record AuditEntityOption(string? EntityType, string DisplayName);

/// <summary>
/// 監査ログ画面。絞り込みは検索コマンドで
/// <c>IAuditLogRepository.SearchAsync</c>へ問い合わせる。
/// 一覧はページング（前へ/次へ）する。
/// </summary>
public partial class AuditLogViewModel : ViewModelBase
{
    /// <summary>1ページ当たりの行数。</summary>
    private const int PageSize = 100;

    private readonly IAuditLogRepository _auditLogRepository;

    /// <summary>
    /// 対象テーブルの表示名マスタ。ここに無いテーブルは型名をそのまま表示する。
    /// </summary>
    private static readonly Dictionary<string, string> EntityLabels = new()
    {
        ["Customer"] = "お客様",
        ["Company"] = "会社",
        ["MeetingRecord"] = "やりとりの記録",
        ["Event"] = "イベント",
        ["Tag"] = "タグ",
        ["CustomerTag"] = "お客様のタグ",
        ["CustomerEvent"] = "お客様のイベント",
        ["PhoneNumber"] = "電話番号",
        ["EmailAddress"] = "メールアドレス",
        ["SnsAccount"] = "SNS",
        ["BusinessCard"] = "名刺",
        ["MessageTemplate"] = "メールの定型文",
        ["MessageSendHistory"] = "メール送信履歴",
        ["MessageSendDetail"] = "メール送信明細",
        ["SesProfile"] = "プロフィール",
        ["CustomFieldDefinition"] = "カスタム項目",
        ["CustomFieldValue"] = "カスタム項目の値",
        ["UserAccount"] = "メンバー",
    };

    /// <summary>列のDB列名→項目名の読み替え。ここに無い列名はそのまま表示する。</summary>
    private static readonly Dictionary<string, string> ColumnLabels = new()
    {
        ["LastName"] = "姓",
        ["FirstName"] = "名",
        ["Company"] = "会社名",
        ["Title"] = "役職",
        ["Address"] = "住所",
        ["WebUrl"] = "WebサイトURL",
        ["Segment"] = "分類",
        ["Rank"] = "重要度",
        ["Region"] = "地域",
        ["Prefecture"] = "都道府県",
        ["City"] = "市町村",
        ["Memo"] = "メモ",
        ["AssignedTo"] = "担当者",
        ["AssignedUserId"] = "担当者",
        ["IsOptedOut"] = "メール対象外",
        ["IsActive"] = "有効/停止",
        ["LastContactedAt"] = "最終接触日",
        ["UpdatedAt"] = "更新日時",
        ["Value"] = "値",
        ["Label"] = "ラベル",
        ["Name"] = "名前",
        ["DisplayName"] = "表示名",
        ["Role"] = "役割",
        ["Pin"] = "暗証番号",
        ["MarkdownBody"] = "本文",
        ["MeetingAt"] = "日付",
        ["EventDate"] = "開催日",
        ["Location"] = "場所",
    };

    /// <summary>
    /// The first entry is the null "all" option, and the rest are the EntityLabels entries whose
    /// key is one of the ten listed types. Types such as CustomerTag can't be picked as a filter,
    /// but their rows still get a readable label in ToRow.
    /// </summary>
    public ObservableCollection<AuditEntityOption> EntityOptions { get; } = new(
        new[] { new AuditEntityOption(null, "(すべて)") }
            // 絞り込みの選択肢には、以下のテーブルだけを出す。
            .Concat(EntityLabels
                .Where(kv => kv.Key is "Customer" or "Company" or "MeetingRecord" or "Event" or "Tag"
                    or "PhoneNumber" or "UserAccount" or "EmailAddress" or "BusinessCard"
                    or "MessageTemplate")
                .Select(kv => new AuditEntityOption(kv.Key, kv.Value))));

    /// <summary>
    /// The constructor sets this to the "all" option. Changing it does not query again; only the
    /// Search command does.
    /// </summary>
    [ObservableProperty]
    private AuditEntityOption _selectedEntityOption;

    /// <summary>
    /// Null means no lower bound on the date range.
    /// </summary>
    [ObservableProperty]
    private DateTime? _fromDate;

    /// <summary>
    /// Null means no upper bound on the date range.
    /// </summary>
    [ObservableProperty]
    private DateTime? _toDate;

    /// <summary>
    /// Each search replaces the whole collection instead of clearing it, so the generated property
    /// change tells bindings about the new list.
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<AuditLogRowVm> _rows = new();

    /// <summary>
    /// The page is 1-based. Changing it refreshes PageLabel and re-checks whether Prev and Next can
    /// run.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PageLabel))]
    [NotifyCanExecuteChangedFor(nameof(PrevPageCommand))]
    [NotifyCanExecuteChangedFor(nameof(NextPageCommand))]
    private int _currentPage = 1;

    /// <summary>
    /// This is set from CountAsync on every search. Because TotalPages and CanNextPage are derived
    /// from it, a change here re-checks the paging commands.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PageLabel))]
    [NotifyCanExecuteChangedFor(nameof(PrevPageCommand))]
    [NotifyCanExecuteChangedFor(nameof(NextPageCommand))]
    private int _totalCount;

    /// <summary>
    /// The result never drops below 1, so an empty result shows page "1 / 1" and Next stays
    /// disabled. For example, 100 rows give 1 page, 101 give 2 and 250 give 3.
    /// </summary>
    public int TotalPages => TotalCount == 0 ? 1 : (int)Math.Ceiling(TotalCount / (double)PageSize);

    public string PageLabel => $"{CurrentPage} / {TotalPages} ページ（全 {TotalCount} 件）";

    public AuditLogViewModel(IAuditLogRepository auditLogRepository)
    {
        _auditLogRepository = auditLogRepository;
        SelectedEntityOption = EntityOptions[0];
    }

    /// <summary>画面を開いた時の初回検索。</summary>
    public Task LoadAsync()
    {
        // The task is returned without awaiting it, so the caller sees any repository failure.
        CurrentPage = 1;
        return SearchAsync();
    }

    [RelayCommand]
    private async Task Search()
    {
        // A new filter can shrink the result, so staying on the old page could point past
        // TotalPages.
        CurrentPage = 1;
        await SearchAsync();
    }

    private bool CanPrevPage() => CurrentPage > 1;
    private bool CanNextPage() => CurrentPage < TotalPages;

    [RelayCommand(CanExecute = nameof(CanPrevPage))]
    private async Task PrevPage()
    {
        // CanPrevPage allows this only when the page is above 1, so the page stays 1 or more.
        CurrentPage--;
        await SearchAsync();
    }

    [RelayCommand(CanExecute = nameof(CanNextPage))]
    private async Task NextPage()
    {
        CurrentPage++;
        await SearchAsync();
    }

    private async Task SearchAsync()
    {
        // IsBusy is cleared in finally even when a repository call throws. The exception still
        // reaches the caller.
        IsBusy = true;
        try
        {
            var query = new AuditLogQuery
            {
                // 日付欄はローカルタイムの「日付」として扱い、境目の時刻をUTCへ変換する。
                //   FromDate は指定日の 00:00
                //   ToDate   は指定日を含めるため翌日の 00:00（半開区間 [From, To)）
                FromUtc = FromDate is { } from ? from.Date.ToUniversalTime() : null,
                ToUtc = ToDate is { } to ? to.Date.AddDays(1).ToUniversalTime() : null,
                EntityType = SelectedEntityOption?.EntityType,
                Page = CurrentPage,
                PageSize = PageSize,
            };

            // Both calls start before either is awaited, so they run at the same time with the
            // same query object.
            var countTask = _auditLogRepository.CountAsync(query);
            var searchTask = _auditLogRepository.SearchAsync(query);
            await Task.WhenAll(countTask, searchTask);
            // WhenAll has already completed both tasks, so these awaits only unwrap the results.
            // If either call failed, WhenAll has thrown first and leaves TotalCount and Rows
            // unchanged.
            TotalCount = await countTask;
            var logs = await searchTask;
            Rows = new ObservableCollection<AuditLogRowVm>(logs.Select(ToRow));
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// A blank user-name snapshot shows a placeholder, and an entity type with no label is shown as
    /// the raw type name. An action outside the three known values is shown by its enum name.
    /// </summary>
    private static AuditLogRowVm ToRow(AI_CRM.Core.Domain.Entities.AuditLog log) => new()
    {
        TimestampText = log.TimestampUtc.ToLocalTime().ToString("yyyy/MM/dd HH:mm:ss"),
        UserName = string.IsNullOrWhiteSpace(log.UserNameSnapshot) ? "（不明）" : log.UserNameSnapshot,
        DeviceName = log.DeviceName,
        EntityText = EntityLabels.TryGetValue(log.EntityType, out var label) ? label : log.EntityType,
        ActionText = log.Action switch
        {
            AuditAction.Insert => "登録",
            AuditAction.Update => "変更",
            AuditAction.Delete => "削除",
            _ => log.Action.ToString(),
        },
        ChangedText = FormatChangedColumns(log.ChangedColumns),
    };

    /// <summary>
    /// 「変更内容」列。変更前/後の値はここには出さず、変わった項目名だけを並べる。
    /// JSONとして読めない場合は元の文字列をそのまま返す。
    /// </summary>
    private static string FormatChangedColumns(string json)
    {
        // Null, empty and whitespace-only input return an empty string before any parsing.
        if (string.IsNullOrWhiteSpace(json)) return string.Empty;
        try
        {
            // Deserialize returns null for the JSON literal null, which is why an empty list is
            // used instead. For example, ["LastName","Foo"] turns LastName into its label, leaves
            // Foo as written, and joins the two with "、".
            var names = JsonSerializer.Deserialize<List<string>>(json) ?? new List<string>();
            return string.Join("、", names.Select(n => ColumnLabels.TryGetValue(n, out var label) ? label : n));
        }
        catch (JsonException)
        {
            // JSON that is valid but not an array of strings, such as an object, also throws
            // JsonException, so the raw text is shown instead.
            return json;
        }
    }
}
