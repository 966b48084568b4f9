/*
 * Records for splitting industry tags: a plan per source tag lists its parts and usage, a preview
 * gathers plans with the affected customer count, and a result reports totals.
 */
using AI_CRM.Core.Domain.Enums;

namespace AI_CRM.Core.Domain.Results;

public sealed record IndustryTagSplitPlan(
    int SourceTagId,
    string SourceName,
    IReadOnlyList<string> Parts,
    int UsageCount,
    IndustryCategory? IndustryCategory);

public sealed record IndustryTagSplitPreview(
    IReadOnlyList<IndustryTagSplitPlan> Plans,
    int AffectedCustomerCount)
{
    /// <summary>
    /// False when Plans is empty, so a preview with no plans has nothing to split even if
    /// AffectedCustomerCount is nonzero.
    /// </summary>
    public bool HasTargets => Plans.Count > 0;
}

public sealed record IndustryTagSplitResult(
    int SplitTagCount,
    int CreatedTagCount,
    int AffectedCustomerCount);
