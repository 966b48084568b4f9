/*
 * Loads every tag with its usage count into a master list, then narrows it by text, tag category
 * and industry category into the list the screen binds to. Selection lives on the shared item
 * objects, so toggles made in the filtered view are counted against the whole master list, and
 * merging acts on every selected tag, including ones hidden by the current filter. Rename, merge,
 * delete and industry-split each call the repository or split service, report through
 * StatusMessage, and finish by reloading, which rebuilds all items and clears every selection.
 * Merge, delete and split first ask for confirmation, and the split can only run against a preview
 * fetched earlier and still held.
 */
using System.Collections.ObjectModel;
using AI_CRM.Core.Domain.Entities;
using AI_CRM.Core.Domain.Enums;
using AI_CRM.Core.Domain.Results;
using AI_CRM.Core.Interfaces;
using AI_CRM.Core.Services;
using AI_CRM.Presentation.Abstractions;
using AI_CRM.Presentation.ViewModels.Base;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace AI_CRM.Presentation.ViewModels.Settings
{
    public partial class TagManagementViewModel : ViewModelBase
    {
        private readonly ITagRepository _tagRepository;
        private readonly IDialogService _dialogService;
        private readonly IIndustryTagSplitService _industryTagSplitService;

        /// <summary>
        /// Master list behind every filter; replaced wholesale on each load, and FilteredTags and
        /// MergeTargetCandidates hold the same instances rather than copies.
        /// </summary>
        private List<TagItemVm> _allTagItems = new();

        [ObservableProperty] private ObservableCollection<TagItemVm> _filteredTags = new();
        [ObservableProperty] private string _filterText = string.Empty;
        [ObservableProperty] private TagCategory? _filterCategory;
        [ObservableProperty] private IndustryCategory? _filterIndustryCategory;
        /// <summary>
        /// Counts selected items across the whole master list, not just the visible ones.
        /// </summary>
        [ObservableProperty] private int _selectedCount;
        [ObservableProperty] private string _statusMessage = string.Empty;
        [ObservableProperty] private TagItemVm? _mergeTargetTag;
        [ObservableProperty] private bool _isRenaming;
        [ObservableProperty] private TagItemVm? _renamingTag;
        [ObservableProperty] private string _renameText = string.Empty;
        /// <summary>
        /// Holds only unselected tags, rebuilt on every selection change so a tag being merged away
        /// is not offered as the target.
        /// </summary>
        [ObservableProperty] private ObservableCollection<TagItemVm> _mergeTargetCandidates = new();

        [ObservableProperty] private CategoryFilterOption _selectedCategoryFilter;
        [ObservableProperty] private IndustryCategoryFilterOption _selectedIndustryCategoryFilter;

        /// <summary>
        /// The preview the user reviewed; execution runs against this exact object, not a fresh
        /// preview, and cancelling or finishing a split clears it.
        /// </summary>
        private IndustryTagSplitPreview? _splitPreview;

        [ObservableProperty] private bool _isSplitPreviewVisible;
        [ObservableProperty] private ObservableCollection<IndustryTagSplitPreviewItem> _splitPreviewItems = new();
        [ObservableProperty] private string _splitPreviewSummary = string.Empty;
        [ObservableProperty] private bool _hasSplitTargets;

        /// <summary>
        /// The leading entry has a null value, meaning no category filter; the constructor selects
        /// it by default.
        /// </summary>
        public IReadOnlyList<CategoryFilterOption> CategoryFilterOptions { get; } = new[]
        {
            new CategoryFilterOption(null, "全て"),
            new CategoryFilterOption(TagCategory.Industry, "業種"),
            new CategoryFilterOption(TagCategory.Needs, "つながりたい人"),
            new CategoryFilterOption(TagCategory.Hobby, "趣味"),
            new CategoryFilterOption(TagCategory.General, "一般")
        };

        public IReadOnlyList<IndustryCategoryFilterOption> IndustryCategoryFilterOptions { get; }

        public TagManagementViewModel(
            ITagRepository tagRepository,
            IDialogService dialogService,
            IIndustryTagSplitService industryTagSplitService)
        {
            _tagRepository = tagRepository;
            _dialogService = dialogService;
            _industryTagSplitService = industryTagSplitService;

            // Assigning the backing field rather than the property skips the generated change
            // callback, so no filtering runs while the master list is still empty.
            _selectedCategoryFilter = CategoryFilterOptions[0];

            // Starts with a null-valued entry for no filter, then appends each pair from
            // IndustryCategoryHelper.GetAll in the order it returns them.
            var industryCategoryFilterOptions = new List<IndustryCategoryFilterOption>
            {
                new(null, "全て")
            };
            foreach (var (cat, label) in IndustryCategoryHelper.GetAll())
            {
                industryCategoryFilterOptions.Add(new IndustryCategoryFilterOption(cat, label));
            }
            IndustryCategoryFilterOptions = industryCategoryFilterOptions.AsReadOnly();

            _selectedIndustryCategoryFilter = IndustryCategoryFilterOptions[0];
        }

        // ── コマンド ──────────────────────────────────

        [RelayCommand]
        private async Task LoadTagsAsync()
        {
            IsBusy = true;
            try
            {
                var tags = await _tagRepository.GetAllWithUsageCountAsync();
                // Sorts by usage count descending, then by name ascending; for example, B(5),
                // A(5), C(2) becomes A, B, C. Every item starts unselected, so reloading discards
                // earlier selections.
                _allTagItems = tags
                    .OrderByDescending(t => t.UsageCount)
                    .ThenBy(t => t.Tag.Name)
                    .Select(t => new TagItemVm
                    {
                        Id = t.Tag.Id,
                        Name = t.Tag.Name,
                        Category = t.Tag.Category,
                        IndustryCategory = t.Tag.IndustryCategory,
                        UsageCount = t.UsageCount,
                        IsSelected = false
                    })
                    .ToList();

                // Filtering must follow the rebuild because the old visible items are no longer in
                // the master list; the count update also refreshes merge candidates.
                ApplyFilter();
                UpdateSelectedCount();
            }
            finally
            {
                IsBusy = false;
            }
        }

        private void ApplyFilter()
        {
            // Filters combine with AND: text, then category, then industry category, each applied
            // only when set.
            IEnumerable<TagItemVm> filtered = _allTagItems;

            if (!string.IsNullOrWhiteSpace(FilterText))
            {
                // The keyword is trimmed and matched as a case-insensitive substring, so " sales"
                // finds "Sales Team"; whitespace-only text applies no text filter.
                var keyword = FilterText.Trim();
                filtered = filtered.Where(t => t.Name.Contains(keyword, StringComparison.OrdinalIgnoreCase));
            }

            if (FilterCategory.HasValue)
            {
                var cat = FilterCategory.Value;
                filtered = filtered.Where(t => t.Category == cat);
            }

            if (FilterIndustryCategory.HasValue)
            {
                var ic = FilterIndustryCategory.Value;
                filtered = filtered.Where(t => t.IndustryCategory == ic);
            }

            // A new collection is assigned instead of modifying the old one, so the view picks up
            // the whole replacement through the property change.
            FilteredTags = new ObservableCollection<TagItemVm>(filtered);
        }

        [RelayCommand]
        private void ToggleSelect(TagItemVm tag)
        {
            // The command parameter comes from the view and may be null, in which case nothing
            // changes.
            if (tag == null)
            {
                return;
            }
            // Flips the flag on the shared item, so the change also shows in the master list
            // counted below.
            tag.IsSelected = !tag.IsSelected;
            UpdateSelectedCount();
        }

        private void UpdateSelectedCount()
        {
            SelectedCount = _allTagItems.Count(t => t.IsSelected);
            MergeTargetCandidates = new ObservableCollection<TagItemVm>(
                _allTagItems.Where(t => !t.IsSelected));
        }

        [RelayCommand]
        private void StartRename(TagItemVm tag)
        {
            if (tag == null)
            {
                return;
            }
            RenamingTag = tag;
            RenameText = tag.Name;
            IsRenaming = true;
        }

        [RelayCommand]
        private void CancelRename()
        {
            IsRenaming = false;
            RenamingTag = null;
            RenameText = string.Empty;
        }

        [RelayCommand]
        private async Task ConfirmRenameAsync()
        {
            // No rename editor open, or text that is empty or whitespace, leaves the editor open
            // and does nothing.
            if (RenamingTag == null || string.IsNullOrWhiteSpace(RenameText))
            {
                return;
            }

            var newName = RenameText.Trim();
            // An exact match after trimming, such as "Sales " for "Sales", closes the editor
            // without calling the repository.
            if (newName == RenamingTag.Name)
            {
                CancelRename();
                return;
            }

            IsBusy = true;
            try
            {
                await _tagRepository.RenameTagAsync(RenamingTag.Id, newName);
                // The message reads RenamingTag.Name before CancelRename sets it to null; swapping
                // these two lines would throw a NullReferenceException.
                StatusMessage = $"「{RenamingTag.Name}」を「{newName}」に改名しました";
                CancelRename();
                await LoadTagsAsync();
            }
            catch (InvalidOperationException ex)
            {
                StatusMessage = $"改名できませんでした: {ex.Message}";
            }
            finally
            {
                IsBusy = false;
            }
        }

        [RelayCommand]
        private async Task MergeSelectedAsync()
        {
            if (MergeTargetTag == null)
            {
                StatusMessage = "統合先のタグを選んでください";
                return;
            }

            // Collects selections from the master list, including tags hidden by the current
            // filter.
            var selected = _allTagItems.Where(t => t.IsSelected).ToList();
            if (selected.Count == 0)
            {
                StatusMessage = "統合するタグを選択してください";
                return;
            }

            // The target may have been chosen before being selected, so it is dropped from the
            // sources; selecting only the target leaves nothing to merge.
            selected = selected.Where(t => t.Id != MergeTargetTag.Id).ToList();
            if (selected.Count == 0)
            {
                StatusMessage = "統合先以外のタグを選択してください";
                return;
            }

            // Shows at most three names; with five selected, the first three are joined by "、" and
            // " など計5件" is added.
            var names = string.Join("、", selected.Take(3).Select(t => $"「{t.Name}」"));
            if (selected.Count > 3)
            {
                names += $" など計{selected.Count}件";
            }

            var confirmed = await _dialogService.ConfirmAsync(
                $"{names} のタグを「{MergeTargetTag.Name}」に統合します。\nこの操作は元に戻せません。統合してよろしいですか？",
                "タグの統合",
                DialogIcon.Question);

            if (!confirmed)
            {
                return;
            }

            IsBusy = true;
            try
            {
                // Only InvalidOperationException is reported on screen; any other exception
                // propagates, though the finally block still clears IsBusy.
                var sourceIds = selected.Select(t => t.Id);
                await _tagRepository.MergeTagsAsync(MergeTargetTag.Id, sourceIds);
                StatusMessage = $"{selected.Count}件のタグを「{MergeTargetTag.Name}」に統合しました";
                // Cleared after the success message has used its name, because the reload replaces
                // every item object and the old reference would no longer match any candidate.
                MergeTargetTag = null;
                await LoadTagsAsync();
            }
            catch (InvalidOperationException ex)
            {
                StatusMessage = $"統合できませんでした: {ex.Message}";
            }
            finally
            {
                IsBusy = false;
            }
        }

        [RelayCommand]
        private async Task PreviewIndustryTagSplitAsync()
        {
            IsBusy = true;
            try
            {
                var preview = await _industryTagSplitService.PreviewAsync();
                // Kept so that execution applies exactly what this preview showed and the user
                // confirmed.
                _splitPreview = preview;

                SplitPreviewItems = new ObservableCollection<IndustryTagSplitPreviewItem>(
                    preview.Plans.Select(IndustryTagSplitPreviewItem.FromPlan));
                HasSplitTargets = preview.HasTargets;
                // The summary branches on HasTargets; with no targets the panel still opens,
                // showing only the no-targets message.
                SplitPreviewSummary = preview.HasTargets
                    ? $"{preview.Plans.Count}件の業種タグを分割します（対象のお客様 {preview.AffectedCustomerCount}名）。"
                        + "同じ名前の業種タグが既にあればそのタグにまとめ、無ければ新しく作ります。"
                    : "つながった業種タグはありません。";
                IsSplitPreviewVisible = true;
            }
            catch (InvalidOperationException ex)
            {
                StatusMessage = $"分割の確認ができませんでした: {ex.Message}";
            }
            finally
            {
                IsBusy = false;
            }
        }

        [RelayCommand]
        private void CancelIndustryTagSplit()
        {
            // Resets every preview field, so a later execute returns immediately until a new
            // preview is fetched.
            IsSplitPreviewVisible = false;
            _splitPreview = null;
            SplitPreviewItems = new ObservableCollection<IndustryTagSplitPreviewItem>();
            SplitPreviewSummary = string.Empty;
            HasSplitTargets = false;
        }

        [RelayCommand]
        private async Task ExecuteIndustryTagSplitAsync()
        {
            var preview = _splitPreview;
            // Does nothing unless a preview with targets is being held, so the split cannot run
            // before a preview or after cancelling.
            if (preview == null || !preview.HasTargets)
            {
                return;
            }

            var confirmed = await _dialogService.ConfirmAsync(
                $"{preview.Plans.Count}件の業種タグを分割し、お客様 {preview.AffectedCustomerCount}名のタグを付け替えます。\n"
                + "分割したあとの元のタグは削除されます。この操作は元に戻せません。実行してよろしいですか？",
                "業種タグの分割",
                DialogIcon.Question);

            if (!confirmed)
            {
                return;
            }

            IsBusy = true;
            try
            {
                // Counts in the message come from the result, not the preview, so they reflect
                // what the service actually did.
                var result = await _industryTagSplitService.ExecuteAsync(preview);
                StatusMessage = $"{result.SplitTagCount}件の業種タグを分割しました"
                    + $"（新しく作ったタグ {result.CreatedTagCount}件・対象のお客様 {result.AffectedCustomerCount}名）";
                // Hides and clears the used preview before reloading, so the same plan cannot be
                // executed twice.
                CancelIndustryTagSplit();
                await LoadTagsAsync();
            }
            catch (InvalidOperationException ex)
            {
                StatusMessage = $"分割できませんでした: {ex.Message}";
            }
            finally
            {
                IsBusy = false;
            }
        }

        [RelayCommand]
        private async Task DeleteTagAsync(TagItemVm tag)
        {
            if (tag == null)
            {
                return;
            }

            // Uses the count from the last load; the repository can still refuse, which surfaces
            // through the InvalidOperationException handler below.
            if (tag.UsageCount > 0)
            {
                StatusMessage = $"「{tag.Name}」は {tag.UsageCount}件で使用中のため削除できません";
                return;
            }

            var confirmed = await _dialogService.ConfirmAsync(
                $"「{tag.Name}」を削除します。この操作は元に戻せません。",
                "タグの削除",
                DialogIcon.Question);

            if (!confirmed)
            {
                return;
            }

            IsBusy = true;
            try
            {
                await _tagRepository.DeleteUnusedTagAsync(tag.Id);
                StatusMessage = $"「{tag.Name}」を削除しました";
                await LoadTagsAsync();
            }
            catch (InvalidOperationException ex)
            {
                StatusMessage = $"削除できませんでした: {ex.Message}";
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>
        /// Every edit to the filter text refilters immediately.
        /// </summary>
        partial void OnFilterTextChanged(string value) => ApplyFilter();

        partial void OnSelectedCategoryFilterChanged(CategoryFilterOption value)
        {
            // Copies the option's possibly null value into FilterCategory and then refilters
            // explicitly, since assigning FilterCategory does not refilter in this code.
            FilterCategory = value.Value;
            ApplyFilter();
        }

        partial void OnSelectedIndustryCategoryFilterChanged(IndustryCategoryFilterOption value)
        {
            // Same pattern as the category filter: a null value removes the industry category
            // condition.
            FilterIndustryCategory = value.Value;
            ApplyFilter();
        }
    }
}
