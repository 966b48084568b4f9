/*
 * The data templates the customer list asks for while it builds itself (CustomerListView.Layout):
 * the filter-pane item templates and the grid's template cells. Each wraps a content factory of
 * CustomerListView.TemplateControls or builds a small cell of its own. The factories are handed a
 * service provider whose root object is this view, so a detail button can reach the view's click
 * handler.
 * Segment and rank cells list the choices of the list's view model (found through the grid) and
 * show the row's value; their SelectionChanged handlers write a user's pick back to the row.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;

namespace AI_CRM.Desktop.Views.Customers;

public partial class CustomerListView : UserControl
{
    private IServiceProvider TemplateServices => new RootObjectServices(this);

    private IDataTemplate CreateSegmentOptionTemplate() => CellTemplate(CreatePlainDisplay);

    private IDataTemplate CreateTagCategoryFilterTemplate() => CellTemplate(CreateFilterGroup);

    private IDataTemplate CreateEventFilterOptionTemplate() => CellTemplate(CreateDisplayNameText);

    private IDataTemplate CreateSelectionCellTemplate() => CellTemplate(CreateSelectCheckBox);

    private IDataTemplate CreateEmailOptOutCellTemplate() => CellTemplate(CreateOptOutCheckBox);

    /// <summary>詳細ボタンと、LINE・Facebook の登録がある行の印。</summary>
    private IDataTemplate CreateIndicatorCellTemplate() => CellTemplate(provider =>
    {
        var panel = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        panel.Children.Add(CreateDetailButton(provider));
        panel.Children.Add(CreateIndicator("LINE", "#06C755", "HasLine"));
        panel.Children.Add(CreateIndicator("FB", "#1877F2", "HasFacebook"));
        return panel;
    });

    /// <summary>地域（複数は「、」区切り）。</summary>
    private IDataTemplate CreateRegionCellTemplate() => CellTemplate(_ => new TextBlock
    {
        VerticalAlignment = VerticalAlignment.Center,
        Margin = new Thickness(4, 0, 4, 0),
        TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis,
        [!TextBlock.TextProperty] = new Binding("RegionDisplay"),
        [!ToolTip.TipProperty] = new Binding("RegionDisplay"),
    });

    private IDataTemplate CreateSegmentCellTemplate() =>
        CellTemplate(_ => CreateCellCombo("SegmentEditOptions", "SegmentValue", SegmentCellCombo_SelectionChanged));

    private IDataTemplate CreateRankCellTemplate() =>
        CellTemplate(_ => CreateCellCombo("RankOptions", "RankValue", RankCellCombo_SelectionChanged));

    private IDataTemplate CellTemplate(Func<IServiceProvider, Control> build) =>
        new FuncDataTemplate<object>((_, _) => build(TemplateServices));

    /// <summary>
    /// The value is bound one way: only the handler writes back, and only for a pick the user
    /// made, so rows being loaded or reused are not saved.
    /// </summary>
    private static ComboBox CreateCellCombo(string optionsPath, string valuePath, EventHandler<SelectionChangedEventArgs> onChanged)
    {
        var combo = new ComboBox
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Center,
            [!ItemsControl.ItemsSourceProperty] = new Binding("DataContext." + optionsPath)
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(DataGrid) },
            },
            [!SelectingItemsControl.SelectedItemProperty] = new Binding(valuePath) { Mode = BindingMode.OneWay },
        };
        combo.SelectionChanged += onChanged;
        return combo;
    }

    private static Border CreateIndicator(string text, string color, string visiblePath) => new()
    {
        Background = Avalonia.Media.Brush.Parse(color),
        CornerRadius = new CornerRadius(3),
        Padding = new Thickness(3, 0, 3, 0),
        Margin = new Thickness(2, 0, 2, 0),
        VerticalAlignment = VerticalAlignment.Center,
        Child = new TextBlock { Text = text, FontSize = 10, Foreground = Avalonia.Media.Brushes.White },
        [!Visual.IsVisibleProperty] = new Binding(visiblePath),
    };

    /// <summary>テンプレート生成時に、ルートオブジェクトとしてこのビューを渡す。</summary>
    private sealed class RootObjectServices(CustomerListView view) : IServiceProvider, IRootObjectProvider
    {
        public object RootObject => view;
        public object IntermediateRootObject => view;
        public object? GetService(Type serviceType) => serviceType == typeof(IRootObjectProvider) ? this : null;
    }
}
