/*
 * Holds the criteria a caller fills in for a customer search and for a staffing search, as plain
 * data with no logic of its own, so filtering, sorting and paging are left to whatever reads these
 * objects. Every nullable property starts as null and every list starts empty, so a new instance
 * carries no criteria values.
 */
using AI_CRM.Core.Domain.Enums;

namespace AI_CRM.Core.Domain.Queries;

public record CustomerLocation(string? Prefecture, string? City);

/// <summary>顧客検索条件（タグ3軸 + AND合致度チェック）。</summary>
public class CustomerSearchQuery
{
    public string? Keyword { get; set; }
    public string? Segment { get; set; }
    public string? Industry { get; set; }
    public string? Region { get; set; }
    public string? RegionArea { get; set; }
    public string? Prefecture { get; set; }
    public string? City { get; set; }
    public string? Rank { get; set; }
    public IndustryCategory? IndustryCategory { get; set; }
    public int? IndustryTagId { get; set; }
    public List<int> TagIds { get; set; } = new();
    /// <summary>AND合致度計算に来るといいタグのID（TagIdsのうち「絶対にあるといい」もの）。</summary>
    public List<int> RequiredTagIds { get; set; } = new();
    public SnsKind? HasSnsKind { get; set; }
    public int? EventId { get; set; }
    public Guid? AssignedUserId { get; set; }
    public bool? IsOptedOut { get; set; }
    /// <summary>
    /// HasEmail is a plain bool, unlike the nullable IsOptedOut, so it defaults to false and has no
    /// unset state.
    /// </summary>
    public bool HasEmail { get; set; }
    /// <summary>
    /// The two contact-date bounds are separate nullable values, so either end of the range can
    /// stay null on its own.
    /// </summary>
    public DateTime? LastContactedFrom { get; set; }
    public DateTime? LastContactedTo { get; set; }

    // 並び替え
    public CustomerSortColumn SortColumn { get; set; }
    public bool SortDescending { get; set; }

    // ページング
    public int Page { get; set; } = 1;
    public int PageSize { get; set; } = 50;
}

public class SesSearchFilter
{
    public List<SesRole> SesRoles { get; set; } = new();
    public List<EmploymentType> EmploymentTypes { get; set; } = new();
    public List<int> SkillIds { get; set; } = new();
    public List<AvailabilityStatus> AvailabilityStatuses { get; set; } = new();
    public List<string> WorkLocations { get; set; } = new();
    public List<string> Regions { get; set; } = new();
    public List<string> Ranks { get; set; } = new();
    /// <summary>
    /// The rate bounds are independent, and nothing here checks that the minimum does not exceed
    /// the maximum.
    /// </summary>
    public decimal? MonthlyRateMin { get; set; }
    public decimal? MonthlyRateMax { get; set; }
    public DateTime? AvailableBeforeDate { get; set; }
}
