/*
 * Reads and changes the Tag and CustomerTag tables through one shared AppDbContext, so entities
 * loaded by one method stay tracked and are written by whichever SaveChangesAsync runs next.
 * Lookup, creation and renaming key on the value returned by TagNameNormalizer.Normalize. They
 * fall back to the raw Name for rows whose NormalizedName was never filled. MergeTagsAsync is the
 * common step that moves customer links onto one tag and deletes the others. RenameTagAsync and
 * EnsureNormalizedNamesAsync both call it when two tags end up with the same normalized name.
 * SplitIndustryTagsAsync runs in one transaction, resolving or creating a tag per part and copying
 * each source tag's customers onto those parts before deleting the source.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using AI_CRM.Core.Domain.Entities;
using AI_CRM.Core.Domain.Enums;
using AI_CRM.Core.Domain.Results;
using AI_CRM.Core.Interfaces;
using AI_CRM.Core.Services;

namespace AI_CRM.Data.Repositories
{
    public class TagRepository : ITagRepository
    {
        /// <summary>
        /// Supplied by the caller and shared by every method, so all changes go through one change
        /// tracker.
        /// </summary>
        private readonly AppDbContext _context;

        public TagRepository(AppDbContext context)
        {
            _context = context;
        }

        public async Task<IEnumerable<Tag>> GetAllAsync()
        {
            // Sorts by the raw display Name inside the database query, not by the normalized name.
            return await _context.Tags.OrderBy(t => t.Name).ToListAsync();
        }

        public async Task<Tag?> GetByNameAsync(string name)
        {
            // Matches the raw Name exactly; unlike the other lookups, no normalization is applied.
            return await _context.Tags.FirstOrDefaultAsync(t => t.Name == name);
        }

        /// <summary>
        /// Returns an existing tag when either the normalized or the raw name matches. In that case
        /// category is ignored and the tag keeps its own category.
        /// </summary>
        public async Task<Tag> GetOrCreateAsync(string name, TagCategory category)
        {
            string normalizedName = TagNameNormalizer.Normalize(name);

            // 先用正規化名稱查找
            var tag = await _context.Tags.FirstOrDefaultAsync(t => t.NormalizedName == normalizedName);
            if (tag != null) return tag;

            // 防重複：先查原始名稱（遷移前舊資料可能 NormalizedName 為空）
            tag = await _context.Tags.FirstOrDefaultAsync(t => t.Name == name);
            if (tag != null)
            {
                // 補齊 NormalizedName
                if (string.IsNullOrEmpty(tag.NormalizedName))
                {
                    tag.NormalizedName = normalizedName;
                    // Saved at once so later lookups by normalized name find this row directly
                    // instead of reaching this fallback.
                    await _context.SaveChangesAsync();
                }
                return tag;
            }

            // 都找不到才新增
            tag = new Tag
            {
                Name = name.Trim(),
                NormalizedName = normalizedName,
                Category = category
            };
            // Only a new tag gets a trimmed Name, while NormalizedName was computed from the
            // untrimmed input.
            _context.Tags.Add(tag);
            await _context.SaveChangesAsync();
            return tag;
        }

        public async Task<Tag?> FindByNormalizedNameAsync(string name)
        {
            string normalizedName = TagNameNormalizer.Normalize(name);
            return await _context.Tags.FirstOrDefaultAsync(t => t.NormalizedName == normalizedName);
        }

        public async Task<IEnumerable<(Tag Tag, int UsageCount)>> GetAllWithUsageCountAsync()
        {
            // The customer count is a subquery in the same query, so tags with no customers still
            // appear with a count of 0.
            var results = await _context.Tags
                .Select(t => new { Tag = t, UsageCount = t.CustomerTags.Count })
                .OrderBy(x => x.Tag.Name)
                .ToListAsync();

            // The anonymous type becomes the named tuple in memory, after the query has run.
            return results.Select(x => (x.Tag, x.UsageCount));
        }

        public async Task RenameTagAsync(int tagId, string newName)
        {
            var tag = await _context.Tags.FindAsync(tagId);
            // An unknown id does nothing and raises no error.
            if (tag == null) return;

            string newNormalizedName = TagNameNormalizer.Normalize(newName);

            // Check if another tag already has this normalized name
            var existingTag = await _context.Tags.FirstOrDefaultAsync(t => t.NormalizedName == newNormalizedName && t.Id != tagId);

            // Example: renaming tag 7 to a name whose normalized form already belongs to tag 3
            // moves tag 7's customers to tag 3 and deletes tag 7. Tag 3 then takes the new
            // spelling, so the surviving id differs from tagId.
            if (existingTag != null)
            {
                // MergeTagsAsync saves on its own, so the merge is written before the name change
                // is saved below.
                await MergeTagsAsync(existingTag.Id, new[] { tagId });
                existingTag.Name = newName.Trim();
                existingTag.NormalizedName = newNormalizedName;
                await _context.SaveChangesAsync();
            }
            else
            {
                tag.Name = newName.Trim();
                tag.NormalizedName = newNormalizedName;
                await _context.SaveChangesAsync();
            }
        }

        /// <summary>
        /// Links on the source tags are moved to the target without duplicates, then the sources
        /// are deleted, all in a single SaveChangesAsync. An empty source list returns before
        /// anything is queried.
        /// </summary>
        public async Task MergeTagsAsync(int targetTagId, IEnumerable<int> sourceTagIds)
        {
            var sourceIdList = sourceTagIds.ToList();
            if (sourceIdList.Count == 0) return;

            // Reassign CustomerTag associations from source tags to target tag
            // First, get existing customer-tag pairs for target to avoid duplicates
            var existingCustomerIds = new HashSet<int>(
                await _context.CustomerTags
                    .Where(ct => ct.TagId == targetTagId)
                    .Select(ct => ct.CustomerId)
                    .ToListAsync());

            // Move associations from source tags to target
            var customerTagsToMove = await _context.CustomerTags
                .Where(ct => sourceIdList.Contains(ct.TagId))
                .ToListAsync();

            foreach (var ct in customerTagsToMove)
            {
                // The set starts with the target's current customers and grows as links are added.
                // Example: customer 5 sits on sources 2 and 4 but not on target 1. The first link
                // adds (5,1), and the second finds 5 already in the set and adds nothing.
                if (!existingCustomerIds.Contains(ct.CustomerId))
                {
                    // Create new association for target tag
                    _context.CustomerTags.Add(new CustomerTag
                    {
                        CustomerId = ct.CustomerId,
                        TagId = targetTagId
                    });
                    existingCustomerIds.Add(ct.CustomerId);
                }
            }

            // Every source link is removed, because its customer either already had the target or
            // has just been given it.
            _context.CustomerTags.RemoveRange(customerTagsToMove);

            // Delete source tags
            var tagsToDelete = await _context.Tags
                .Where(t => sourceIdList.Contains(t.Id))
                .ToListAsync();

            _context.Tags.RemoveRange(tagsToDelete);
            await _context.SaveChangesAsync();
        }

        public async Task DeleteUnusedTagAsync(int tagId)
        {
            // Any link at all blocks deletion. The method returns silently in every case, so
            // callers cannot tell whether a tag was removed.
            var hasAssociations = await _context.CustomerTags.CountAsync(ct => ct.TagId == tagId) > 0;
            if (hasAssociations) return;

            var tag = await _context.Tags.FindAsync(tagId);
            if (tag == null) return;

            _context.Tags.Remove(tag);
            await _context.SaveChangesAsync();
        }

        /// <summary>
        /// 啟動時補齊缺少的 NormalizedName（舊資料相容 + 重複合併）
        /// </summary>
        public async Task EnsureNormalizedNamesAsync()
        {
            // Step 1: 補齊空白的 NormalizedName
            var tagsWithoutNormalized = await _context.Tags
                .Where(t => t.NormalizedName == null || t.NormalizedName == "")
                .ToListAsync();

            foreach (var tag in tagsWithoutNormalized)
            {
                tag.NormalizedName = TagNameNormalizer.Normalize(tag.Name);
            }

            // Saved before Step 2 so the database grouping sees the filled values.
            if (tagsWithoutNormalized.Count > 0)
                await _context.SaveChangesAsync();

            // Step 2: 找出重複的 NormalizedName 並合併
            var duplicateGroups = await _context.Tags
                .GroupBy(t => t.NormalizedName)
                .Where(g => g.Count() > 1)
                .Select(g => g.Select(t => t.Id).ToList())
                .ToListAsync();

            // Example: a group of tag 4 with 2 customers, tag 9 with 5 and tag 12 with 5 orders as
            // 9, 12, 4. Tag 9 becomes the target and tags 12 and 4 are merged into it.
            foreach (var group in duplicateGroups)
            {
                // 取第一個當 target（使用最多者優先，其次保留最早建立的）
                var tags = await _context.Tags
                    .Where(t => group.Contains(t.Id))
                    .Select(t => new { t.Id, UsageCount = t.CustomerTags.Count })
                    .OrderByDescending(x => x.UsageCount) // 保留使用最多的
                    .ThenBy(x => x.Id)
                    .ToListAsync();

                // Each group has more than one id, so tags[0] exists and sourceIds is never empty.
                int targetId = tags[0].Id;
                var sourceIds = tags.Skip(1).Select(x => x.Id).ToList();
                await MergeTagsAsync(targetId, sourceIds);
            }
        }

        public async Task UpdateIndustryCategoryAsync(int tagId, IndustryCategory? industryCategory)
        {
            var tag = await _context.Tags.FindAsync(tagId);
            if (tag == null) return;

            // Passing null clears the industry category.
            tag.IndustryCategory = industryCategory;
            await _context.SaveChangesAsync();
        }

        public async Task<int> CountCustomersWithAnyTagAsync(IReadOnlyCollection<int> tagIds)
        {
            // An empty collection returns 0 without a query.
            if (tagIds.Count == 0) return 0;

            var ids = tagIds.ToList();
            // Distinct runs before the count, so a customer holding several chosen tags counts
            // once. Example: customer 1 has tags 2 and 3, customer 2 has tag 3; ids {2,3} give 2.
            return await _context.CustomerTags
                .Where(ct => ids.Contains(ct.TagId))
                .Select(ct => ct.CustomerId)
                .Distinct()
                .CountAsync();
        }

        /// <summary>
        /// The result holds the number of sources split, the number of part tags newly created, and
        /// the number of distinct customers whose links were moved.
        /// </summary>
        public async Task<IndustryTagSplitResult> SplitIndustryTagsAsync(IReadOnlyList<IndustryTagSplitPlan> plans)
        {
            if (plans.Count == 0)
                return new IndustryTagSplitResult(0, 0, 0);

            // Collected before the loop so no part can resolve to a tag that any plan in this run
            // is splitting, including a later plan's source.
            var sourceIds = plans.Select(p => p.SourceTagId).ToHashSet();

            // 快取拆分後的 parts，依正規化名稱對應實際存在的 Tag
            var partTagCache = new Dictionary<string, Tag>(StringComparer.Ordinal);
            var affectedCustomers = new HashSet<int>();
            int splitCount = 0;
            int createdCount = 0;

            // Every intermediate SaveChangesAsync writes inside this transaction. If an exception
            // leaves the method before the commit, the transaction is disposed and nothing is
            // kept.
            await using var transaction = await _context.Database.BeginTransactionAsync();

            foreach (var plan in plans)
            {
                var source = await _context.Tags.FindAsync(plan.SourceTagId);
                // A missing or non-industry source is skipped and does not count toward
                // splitCount.
                if (source == null || source.Category != TagCategory.Industry) continue;

                // 套用顯示時一致的去頭尾空白，避免 " 電信" 變成獨立標籤
                var cleanParts = plan.Parts
                    .Select(p => p.Trim())
                    .Where(p => p.Length > 0)
                    .ToList();

                // A plan whose parts are all blank leaves its source tag untouched.
                if (cleanParts.Count == 0) continue;

                // 先解出/建立拆分後標籤
                var partTags = new List<Tag>();
                foreach (var partName in cleanParts)
                {
                    var normalized = TagNameNormalizer.Normalize(partName);

                    if (!partTagCache.TryGetValue(normalized, out var partTag))
                    {
                        // Returns null when no usable tag exists; only then is a new tag created,
                        // inheriting the source's IndustryCategory.
                        partTag = await FindTagForSplitPartAsync(partName, normalized, sourceIds);

                        if (partTag == null)
                        {
                            partTag = new Tag
                            {
                                Name = partName,
                                NormalizedName = normalized,
                                Category = TagCategory.Industry,
                                IndustryCategory = source.IndustryCategory
                            };
                            _context.Tags.Add(partTag);
                            // 立即存檔以取得新標籤的 Id
                            await _context.SaveChangesAsync();
                            createdCount++;
                        }

                        partTagCache[normalized] = partTag;
                    }

                    // Parts such as "A" and " A" trim and normalize alike, so the tag is added
                    // once per plan.
                    if (partTag.Id != source.Id && partTags.All(t => t.Id != partTag.Id))
                        partTags.Add(partTag);
                }

                // 讀取來源標籤的客戶，搬移至每個拆分後標籤
                var sourceCustomerTags = await _context.CustomerTags
                    .Where(ct => ct.TagId == source.Id)
                    .ToListAsync();
                var customerIds = sourceCustomerTags.Select(ct => ct.CustomerId).ToList();

                // For each part tag, only customers of the source that do not already carry it get
                // a new link.
                foreach (var partTag in partTags)
                {
                    var existing = (await _context.CustomerTags
                        .Where(ct => ct.TagId == partTag.Id && customerIds.Contains(ct.CustomerId))
                        .Select(ct => ct.CustomerId)
                        .ToListAsync()).ToHashSet();

                    foreach (var id in customerIds)
                    {
                        if (!existing.Contains(id))
                            _context.CustomerTags.Add(new CustomerTag { CustomerId = id, TagId = partTag.Id });
                    }
                }

                // Source links and the source tag are deleted in the same save that writes the new
                // links.
                _context.CustomerTags.RemoveRange(sourceCustomerTags);
                _context.Tags.Remove(source);
                await _context.SaveChangesAsync();

                // A set, so a customer moved by several plans is counted once.
                affectedCustomers.UnionWith(customerIds);
                splitCount++;
            }

            // Reached only after every plan has been processed.
            await transaction.CommitAsync();
            return new IndustryTagSplitResult(splitCount, createdCount, affectedCustomers.Count);
        }

        /// <summary>
        /// Loads tags matching either the normalized or the raw name.
        /// </summary>
        private async Task<Tag?> FindTagForSplitPartAsync(string partName, string normalized, HashSet<int> excludeIds)
        {
            var candidates = await _context.Tags
                .Where(t => t.NormalizedName == normalized || t.Name == partName)
                .ToListAsync();
            // Excluded ids are dropped in memory. The chain below then prefers an industry tag
            // with the same normalized name, then any tag with it, then a raw-name match.
            candidates = candidates.Where(t => !excludeIds.Contains(t.Id)).ToList();

            // 偏好：正規化名稱相同的行業標籤，其次正規化名稱相同的任一標籤，最後原始名稱相符者
            return candidates.FirstOrDefault(t => t.NormalizedName == normalized && t.Category == TagCategory.Industry)
                   ?? candidates.FirstOrDefault(t => t.NormalizedName == normalized)
                   ?? candidates.FirstOrDefault(t => t.Name == partName);
        }
    }
}
