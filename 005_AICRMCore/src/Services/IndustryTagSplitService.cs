/*
 * Builds and applies a plan for splitting combined industry tags. PreviewAsync picks
 * Industry-category tags whose names hold several parts and counts the customers affected.
 * ExecuteAsync hands that preview's plans to the repository, so a preview must be built first.
 */
using AI_CRM.Core.Domain.Results;
using AI_CRM.Core.Interfaces;

namespace AI_CRM.Core.Services;

public class IndustryTagSplitService : IIndustryTagSplitService
{
    private ITagRepository _tagRepository;

    public IndustryTagSplitService(ITagRepository tagRepository)
    {
        _tagRepository = tagRepository;
    }

    public async Task<IndustryTagSplitPreview> PreviewAsync()
    {
        var usages = await _tagRepository.GetAllWithUsageCountAsync();

        // Most-used tags come first, with ties broken by ordinal name order so the list is stable
        // between runs.
        var plans = usages
            .Where(t => t.Tag.Category == Domain.Enums.TagCategory.Industry
                        && IndustryTagSplitter.NeedsSplit(t.Tag.Name))
            .Select(t => new IndustryTagSplitPlan(
                t.Tag.Id,
                t.Tag.Name,
                IndustryTagSplitter.Split(t.Tag.Name),
                t.UsageCount,
                t.Tag.IndustryCategory))
            .OrderByDescending(p => p.UsageCount)
            .ThenBy(p => p.SourceName, StringComparer.Ordinal)
            .ToList();

        // With no plans, the count query is skipped and zero customers are reported.
        var taggedCount = plans.Count == 0
            ? 0
            : await _tagRepository.CountCustomersWithAnyTagAsync(
                plans.Select(p => p.SourceTagId).ToList());

        return new IndustryTagSplitPreview(plans, taggedCount);
    }

    public async Task<IndustryTagSplitResult> ExecuteAsync(IndustryTagSplitPreview preview)
    {
        // A preview with no targets returns zero counts without touching the repository.
        if (!preview.HasTargets)
        {
            return new IndustryTagSplitResult(0, 0, 0);
        }

        return await _tagRepository.SplitIndustryTagsAsync(preview.Plans);
    }
}
