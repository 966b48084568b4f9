/*
 * One contact row read from a CSV export: the generic address-book columns, and the HubSpot
 * columns, which add region, LinkedIn, owner and the last e-mail open. Missing columns are empty.
 */
namespace AI_CRM.Core.Domain.Results;

/// <summary>連絡先 CSV（Outlook / Google など）の 1 行。</summary>
public sealed class ContactImportResult
{
    public string LastName  { get; init; } = "";
    public string FirstName { get; init; } = "";
    public string Company   { get; init; } = "";
    public string Title     { get; init; } = "";
    public string Email     { get; init; } = "";
    public string Phone     { get; init; } = "";
}

/// <summary>HubSpot 顧客 CSV の 1 行。</summary>
public sealed class HubSpotContactResult
{
    public string LastName   { get; init; } = "";
    public string FirstName  { get; init; } = "";
    public string Email      { get; init; } = "";
    public string Phone      { get; init; } = "";
    public string Company    { get; init; } = "";
    public string Region     { get; init; } = "";
    public string LinkedIn   { get; init; } = "";
    public string AssignedTo { get; init; } = "";
    /// <summary>最後にメールが開封された日時。空・解釈不能なら null。</summary>
    public DateTime? LastEmailOpenedAt { get; init; }
}
