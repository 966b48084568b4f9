/*
 * Columns the customer list can be sorted by.
 */
namespace AI_CRM.Core.Domain.Queries;

/// <summary>お客様一覧の並べ替え列。</summary>
public enum CustomerSortColumn { FullName, Company, Title, Segment, Region, Rank, LastContactedAt, CreatedAt, UpdatedAt }
