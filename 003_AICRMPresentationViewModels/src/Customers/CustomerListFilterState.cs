/*
 * Holds the customer list's search text, filters, paging, sort order and event scope as plain
 * settable properties, so one screen can fill it and another can read it back.
 */
using AI_CRM.Core.Domain.Enums;
using AI_CRM.Core.Domain.Queries;

namespace AI_CRM.Presentation.ViewModels.Customers;

/// <summary>
/// 顧客リスト画面間でフィルタ状態・ページサイズ・現在ページ・並び順を受け渡す状態。
/// </summary>
public class CustomerListFilterState
{
    public string SearchKeyword { get; set; } = "";
    public string? SegmentFilter { get; set; }
    public string? RegionFilter { get; set; }
    public string? RegionAreaFilter { get; set; }
    public string? PrefectureFilter { get; set; }
    public string? CityFilter { get; set; }
    public string RankFilter { get; set; } = "";
    public Dictionary<TagCategory, int?> TagFilterByCategory { get; set; } = new();
    public int? IndustryDetailTagId { get; set; }
    /// <summary>
    /// Pages count from 1.
    /// </summary>
    public int CurrentPage { get; set; } = 1;
    public int PageSize { get; set; } = 100;

    /// <summary>
    /// イベント絞り込み。指定時はそのイベントに参加した顧客に限定する。
    /// null の場合は絞り込みなし。
    /// </summary>
    public int? EventId { get; set; }

    /// <summary>
    /// 自分担当の顧客に限定するか。
    /// </summary>
    public bool MineOnly { get; set; }

    // ユーザが指定した並び順。
    public CustomerSortColumn SortColumn { get; set; }
    public bool SortDescending { get; set; }

    /// <summary>
    /// 状態が設定済みかどうか。
    /// </summary>
    public bool HasState { get; set; }

    /// <summary>
    /// 「直前取込を再表示」用に状態を設定する。
    /// 絞り込みをすべて解除してイベント ID のみ指定し、1 ページ目から
    /// 作成日時の降順で表示する。
    /// </summary>
    public void ShowRecentImports(int? eventId)
    {
        SearchKeyword = "";
        SegmentFilter = null;
        RegionFilter = null;
        RegionAreaFilter = null;
        PrefectureFilter = null;
        CityFilter = null;
        RankFilter = "";
        // A new dictionary replaces the old one instead of clearing it, so a dictionary another
        // screen still references is left unchanged.
        TagFilterByCategory = new Dictionary<TagCategory, int?>();
        IndustryDetailTagId = null;
        // A null eventId leaves the list unrestricted by event, so it shows all customers, newest
        // created first.
        EventId = eventId;
        MineOnly = false;
        // PageSize is not reset, so a list at page 4 with 50 rows per page reopens at page 1 with
        // 50 rows.
        CurrentPage = 1;
        SortColumn = CustomerSortColumn.CreatedAt;
        SortDescending = true;
        HasState = true;
    }
}
