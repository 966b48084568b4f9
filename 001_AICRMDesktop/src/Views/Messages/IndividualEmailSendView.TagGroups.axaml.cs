/*
 * Builds in code the templates for the tag-group list. Each group item becomes an expander whose
 * header shows a colour swatch, a name and a selected count, and whose body holds select and clear
 * buttons above a wrapping list of tag checkboxes. All bindings use relative paths, so they
 * resolve against the group or tag item that the items control sets as DataContext. Resources are
 * looked up through the view, so the named keys must be reachable from it when a template is
 * built. Separate static helpers supply a bare checkbox template and a wrapping panel template for
 * checked items.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Media;

namespace AI_CRM.Desktop.Views.Messages;

public partial class IndividualEmailSendView : UserControl
{
    /// <summary>
    /// The factory ignores the item and name-scope arguments, so every realised group gets its own
    /// freshly built expander and no controls are shared between groups.
    /// </summary>
    internal IDataTemplate CreateTagGroupTemplate() =>
        new FuncDataTemplate<object>((_, _) => BuildTagGroupExpander());

    private Control BuildTagGroupExpander()
    {
        // The buttons are created outside the initializer so their Click handlers can be attached,
        // and they inherit the group item as DataContext from the expander.
        var selectGroupButton = new Button
        {
            Content = "全選択",
            Classes = { "ghost" },
            FontSize = 11,
            Padding = new Thickness(6, 2, 6, 2),
            Margin = new Thickness(0, 0, 6, 0)
        };
        selectGroupButton.Click += SelectGroupButton_Click;

        var deselectGroupButton = new Button
        {
            Content = "全解除",
            Classes = { "ghost" },
            FontSize = 11,
            Padding = new Thickness(6, 2, 6, 2)
        };
        deselectGroupButton.Click += DeselectGroupButton_Click;

        return new Expander
        {
            [!Expander.IsExpandedProperty] = new Binding("IsExpanded") { Mode = BindingMode.TwoWay },
            [!Visual.IsVisibleProperty] = new Binding("IsGroupVisible"),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Margin = new Thickness(0, 0, 0, 4),
            Header = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Children =
                {
                    new Border
                    {
                        Width = 12, Height = 12,
                        CornerRadius = new CornerRadius(2),
                        Margin = new Thickness(0, 0, 6, 0),
                        VerticalAlignment = VerticalAlignment.Center,
                        [!Border.BackgroundProperty] = new Binding("HeaderColorHex")
                        {
                            Converter = (IValueConverter?)this.FindResource("HexToBrushConverter")
                        }
                    },
                    new TextBlock
                    {
                        [!TextBlock.TextProperty] = new Binding("Header"),
                        FontWeight = (FontWeight)this.FindResource("Font.Weight.Semibold")!,
                        VerticalAlignment = VerticalAlignment.Center
                    },
                    new TextBlock
                    {
                        [!TextBlock.TextProperty] = new Binding("SelectedCount") { StringFormat = " ({0})" },
                        Foreground = (IBrush?)this.FindResource("Brush.Primary.Default"),
                        VerticalAlignment = VerticalAlignment.Center,
                        [!Visual.IsVisibleProperty] = new Binding("!!SelectedCount")
                    }
                }
            },
            Content = new Border
            {
                Background = (IBrush?)this.FindResource("Brush.Surface.Sunken"),
                BorderBrush = (IBrush?)this.FindResource("Brush.Border.Default"),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(4),
                Padding = new Thickness(8),
                Margin = new Thickness(0, 4, 0, 0),
                Child = new StackPanel
                {
                    Children =
                    {
                        // グループ単位の「全選択」「全解除」ボタン
                        new StackPanel
                        {
                            Orientation = Orientation.Horizontal,
                            Margin = new Thickness(0, 0, 0, 4),
                            Children =
                            {
                                selectGroupButton,
                                deselectGroupButton
                            }
                        },
                        new ItemsControl
                        {
                            [!ItemsControl.ItemsSourceProperty] = new Binding("Tags"),
                            ItemsPanel = new FuncTemplate<Panel?>(() => new WrapPanel()),
                            ItemTemplate = new FuncDataTemplate<object>((_, _) => new CheckBox
                            {
                                [!ContentControl.ContentProperty] = new Binding("Name"),
                                [!ToggleButton.IsCheckedProperty] = new Binding("IsSelected") { Mode = BindingMode.TwoWay },
                                [!Visual.IsVisibleProperty] = new Binding("IsVisible"),
                                Margin = new Thickness(0, 2, 12, 2),
                                VerticalContentAlignment = VerticalAlignment.Center
                            })
                        }
                    }
                }
            }
        };
    }

    /// <summary>
    /// The checkbox has no content, is centred in its slot and is bound two-way to IsChecked.
    /// </summary>
    private static IDataTemplate CreateCheckedItemTemplate() =>
        new FuncDataTemplate<object>((_, _) => new CheckBox
        {
            [!ToggleButton.IsCheckedProperty] = new Binding("IsChecked") { Mode = BindingMode.TwoWay },
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        });

    /// <summary>
    /// Each time the template is applied it produces a new WrapPanel.
    /// </summary>
    private static ITemplate<Panel?> CreateCheckedItemsPanel() =>
        new FuncTemplate<Panel?>(() => new WrapPanel());
}
