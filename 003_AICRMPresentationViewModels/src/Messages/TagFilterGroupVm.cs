/*
 * Groups tag filter items under a colored header and keeps the group's counts in step with its
 * tags. At construction the group subscribes to each tag's PropertyChanged. It re-raises
 * notifications for its computed SelectedCount, VisibleCount and IsGroupVisible, which recount the
 * tags on every read.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using AI_CRM.Core.Domain.Enums;
using CommunityToolkit.Mvvm.ComponentModel;

namespace AI_CRM.Presentation.ViewModels.Messages;

/// <summary>
/// 受信者選択のTAG絞り込み用グループ。
/// ヘッダ表示と件数表示に使う。
/// </summary>
public partial class TagFilterGroupVm : ObservableObject
{
    public string Header { get; }
    public string HeaderColorHex { get; }
    public ObservableCollection<TagFilterItemVm> Tags { get; }

    [ObservableProperty]
    private bool _isExpanded;

    public int VisibleCount => Tags.Count(t => t.IsVisible);
    public int SelectedCount => Tags.Count(t => t.IsSelected);

    // 全タグが非表示になったグループはヘッダごと隠す。
    public bool IsGroupVisible => VisibleCount > 0;

    public TagFilterGroupVm(string header, string headerColorHex, IEnumerable<TagFilterItemVm> tags)
    {
        Header = header;
        HeaderColorHex = headerColorHex;
        Tags = new ObservableCollection<TagFilterItemVm>(tags);
        // Only tags present at construction are subscribed; items added to Tags later do not
        // trigger count notifications.
        foreach (var tag in Tags)
            tag.PropertyChanged += OnTagPropertyChanged;
    }

    private void OnTagPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // A selection change affects only SelectedCount, so the return skips the visibility
        // notifications.
        if (e.PropertyName == nameof(TagFilterItemVm.IsSelected))
        {
            OnPropertyChanged(nameof(SelectedCount));
            return;
        }

        if (e.PropertyName == nameof(TagFilterItemVm.IsVisible))
        {
            RefreshVisibility();
        }
    }

    /// <summary>
    /// Public so callers can raise the visibility notifications directly; both are needed because
    /// IsGroupVisible derives from VisibleCount.
    /// </summary>
    public void RefreshVisibility()
    {
        OnPropertyChanged(nameof(VisibleCount));
        OnPropertyChanged(nameof(IsGroupVisible));
    }
}

public partial class TagFilterItemVm : ObservableObject
{
    public int Id { get; init; }
    public string Name { get; init; } = string.Empty;
    public TagCategory Category { get; init; }

    [ObservableProperty]
    private bool _isSelected;

    /// <summary>
    /// Tags start visible, so a new group shows its header until every tag is hidden.
    /// </summary>
    [ObservableProperty]
    private bool _isVisible = true;
}
