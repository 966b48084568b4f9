/*
 * Static factories build the screen's template controls in code, each taking the template's
 * service provider. Plain and display-name text blocks show the same bound value as text and
 * tooltip. The filter group stacks a header, a two-way option combo and an industry-detail
 * section. That section reads its detail list and selection from the nearest enclosing
 * ItemsControl's DataContext rather than from the group item. The detail button reaches the owning
 * view through the provider's root object to attach its click handler. The nested comparer reports
 * every pair as equal.
 */
using System;
using System.Collections;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Markup.Xaml;

namespace AI_CRM.Desktop.Views.Customers;

public partial class CustomerListView : UserControl
{
    /// <summary>表示用（DataContext をそのまま表示・ツールチップにも表示）</summary>
    public static Control CreatePlainDisplay(IServiceProvider _) =>
        new TextBlock
        {
            [!TextBlock.TextProperty] = new ReflectionBinding(),
            [!ToolTip.TipProperty]    = new ReflectionBinding(),
        };

    /// <summary>選択肢の表示名（ツールチップにも表示）</summary>
    public static Control CreateDisplayNameText(IServiceProvider _) =>
        new TextBlock
        {
            [!TextBlock.TextProperty] = new ReflectionBinding("DisplayName"),
            [!ToolTip.TipProperty]    = new ReflectionBinding("DisplayName"),
        };

    /// <summary>フィルター項目（見出し・選択肢・業種の詳細選択）</summary>
    public static Control CreateFilterGroup(IServiceProvider provider)
    {
        // Children are added top to bottom, so their order here is their on-screen order.
        var panel = new StackPanel();

        panel.Children.Add(new TextBlock
        {
            [!TextBlock.TextProperty] = new ReflectionBinding("Header"),
            Margin = new Thickness(0, 4, 0, 2),
        });

        // TwoWay writes the user's pick back to the group's SelectedOption. Items render through
        // CreateDisplayNameText, so each option shows its DisplayName.
        panel.Children.Add(new ComboBox
        {
            Classes = { "filterCombo" },
            [!ItemsControl.ItemsSourceProperty] = new ReflectionBinding("Options"),
            [!SelectingItemsControl.SelectedItemProperty] = new ReflectionBinding("SelectedOption") { Mode = BindingMode.TwoWay },
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch,
            Margin = new Thickness(0, 0, 0, 4),
            ItemTemplate = new FuncDataTemplate<object>((_, _) => CreateDisplayNameText(provider)),
        });

        // Shown only when the group's IsIndustry is true. The detail section sits inside this
        // panel, so it stays hidden for other groups even when HasIndustryDetailOptions is true.
        var industryPanel = new StackPanel
        {
            [!Visual.IsVisibleProperty] = new ReflectionBinding("IsIndustry"),
            Margin = new Thickness(0),
        };

        // The group item does not carry the detail options. This binding climbs to the nearest
        // ItemsControl ancestor and reads from that ancestor's DataContext.
        var industryDetailPanel = new StackPanel
        {
            [!Visual.IsVisibleProperty] = new ReflectionBinding("DataContext.HasIndustryDetailOptions")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(ItemsControl) },
            },
        };

        industryDetailPanel.Children.Add(new TextBlock
        {
            Text = "業種（詳細）",
            Margin = new Thickness(0, 4, 0, 2),
        });

        // Uses the same ancestor lookup as the panel above, so the list and the two-way selection
        // share one source for every group.
        industryDetailPanel.Children.Add(new ComboBox
        {
            Classes = { "filterCombo" },
            [!ItemsControl.ItemsSourceProperty] = new ReflectionBinding("DataContext.IndustryDetailOptions")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(ItemsControl) },
            },
            [!SelectingItemsControl.SelectedItemProperty] = new ReflectionBinding("DataContext.SelectedIndustryDetail")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(ItemsControl) },
                Mode = BindingMode.TwoWay,
            },
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch,
            Margin = new Thickness(0, 0, 0, 4),
            ItemTemplate = new FuncDataTemplate<object>((_, _) => CreateDisplayNameText(provider)),
        });

        // Nesting is what makes IsIndustry gate the detail section.
        industryPanel.Children.Add(industryDetailPanel);
        panel.Children.Add(industryPanel);

        return panel;
    }

    /// <summary>選択用 CheckBox（IsSelected を双方向バインド）</summary>
    public static Control CreateSelectCheckBox(IServiceProvider _) =>
        new CheckBox
        {
            [!ToggleButton.IsCheckedProperty] = new ReflectionBinding("IsSelected") { Mode = Avalonia.Data.BindingMode.TwoWay },
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
        };

    /// <summary>面談結果の詳細ボタン</summary>
    public static Control CreateDetailButton(IServiceProvider provider)
    {
        // A button is created whether or not a view is found below.
        var button = new Button
        {
            Content = "詳細",
            Classes = { "secondary" },
            Padding = new Thickness(6, 2, 6, 2),
            FontSize = 12,
            Margin = new Thickness(2, 1, 2, 1),
        };
        // The handler is wired only when the provider exists and its root object is a
        // CustomerListView. A null provider or any other root yields a button with no click
        // handler.
        if (provider?.GetService(typeof(IRootObjectProvider)) is IRootObjectProvider { RootObject: CustomerListView view })
        {
            // Binds to the instance method of the view that owns this template.
            button.Click += view.DetailButton_Click;
        }
        return button;
    }

    /// <summary>DO NOT 表示用のチェックボックス</summary>
    public static Control CreateOptOutCheckBox(IServiceProvider _) =>
        new CheckBox
        {
            [!ToggleButton.IsCheckedProperty] = new ReflectionBinding("IsOptedOut") { Mode = Avalonia.Data.BindingMode.TwoWay },
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
            [ToolTip.TipProperty] = "今後の一斉配信から恒久的に除外します（メール対象外の依頼への対応）",
        };

    /// <summary>
    /// 列ヘッダーが押されても行の並び順を変えない比較子（DataGrid 自動 Tag ソートを実質的に無効化）。
    /// </summary>
    private sealed class NoReorderComparer : IComparer
    {
        /// <summary>
        /// Holds no state, so one shared instance serves every column.
        /// </summary>
        public static readonly NoReorderComparer Instance = new();
        /// <summary>
        /// Returning 0 for any pair treats all rows as equal, giving a sort no key to order by.
        /// </summary>
        public int Compare(object? x, object? y) => 0;
    }
}
