/*
 * Keeps the state of one tag-category dropdown on the customer list: its category, header, fixed
 * copy of the options and the current choice. The owner supplies a callback at construction, and
 * every later change of SelectedOption invokes it with this filter, so the owner can read Category
 * and SelectedOption to refilter.
 */
using System.Collections.ObjectModel;
using AI_CRM.Core.Domain.Enums;
using CommunityToolkit.Mvvm.ComponentModel;

namespace AI_CRM.Presentation.ViewModels.Customers;

/// <summary>
/// Customer_List：カテゴリ区分プルダウン1本分の選択状態。
/// 選択値は <see cref="TagFilterOption"/>。
/// </summary>
public partial class TagCategoryFilter : ObservableObject
{
    private readonly Action<TagCategoryFilter>? _onSelectionChanged;

    public TagCategory Category { get; }
    public bool IsIndustry => Category == TagCategory.Industry;
    public string Header { get; }
    /// <summary>プルダウンの選択肢。</summary>
    public ObservableCollection<TagFilterOption> Options { get; }

    /// <summary>選択変更時にコールバックを呼ぶ。</summary>
    [ObservableProperty]
    private TagFilterOption _selectedOption;

    public TagCategoryFilter(
        TagCategory category,
        string header,
        IEnumerable<TagFilterOption> options,
        TagFilterOption selected,
        Action<TagCategoryFilter>? onSelectionChanged)
    {
        Category = category;
        Header = header;
        Options = new ObservableCollection<TagFilterOption>(options);
        // Set on the field, not the property, so the initial choice does not fire the callback.
        _selectedOption = selected;
        _onSelectionChanged = onSelectionChanged;
    }

    partial void OnSelectedOptionChanged(TagFilterOption value) => _onSelectionChanged?.Invoke(this);
}
