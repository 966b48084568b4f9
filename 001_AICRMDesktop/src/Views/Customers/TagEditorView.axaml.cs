/*
 * Sets up the tag tab: the constructor gives the tag picker a custom candidate filter, and each
 * chip's remove button sends its own tag to the view model's remove command.
 */
using System.Diagnostics.CodeAnalysis;
using Avalonia.Controls;
using Avalonia.Interactivity;
using AI_CRM.Presentation.Common;
using AI_CRM.Presentation.ViewModels.Customers;

namespace AI_CRM.Desktop.Views.Customers;

/// <summary>
/// 顧客詳細の「タグ」タブ。
/// AutoCompleteBox で既存タグを選び、ラジオで新規タグの分類を選ぶ。
/// </summary>
public partial class TagEditorView : UserControl
{
    public TagEditorView()
    {
        // Must run first, because it assigns the TagPicker control used just below.
        InitializeComponent();

        // 自作 predicate (TagPickerFilter) で候補を絞り込む。
        TagPicker.ItemFilter = (search, item) =>
            item is TagVm t && TagPickerFilter.Matches(search, t);
    }

    private void RemoveTag_Click(object? sender, RoutedEventArgs e)
    {
        // The click does nothing unless the view's context is the detail view model and the
        // clicked button's context is a tag.
        if (DataContext is CustomerDetailViewModel vm
            && sender is Control control
            && control.DataContext is TagVm tag)
        {
            vm.RemoveTagCommand.Execute(tag);
        }
    }
}
