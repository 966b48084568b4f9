/*
 * Builds three item layouts in code for list controls on the settings screen. Each layout binds
 * its text to the item it is given as DataContext. Each action button finds its command on the
 * enclosing list's DataContext through an ancestor binding and passes the item itself as the
 * parameter, so the view model gets the exact entry. Theme values are applied through
 * ApplyResource.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace AI_CRM.Desktop.Views.Settings
{
    public partial class SettingsView : UserControl
    {
        private Control BuildIdleMobileDeviceItem()
        {
            var border = new Border();
            ApplyResource(border, Border.BackgroundProperty, "Brush.Surface.Sunken");
            ApplyResource(border, Border.BorderBrushProperty, "Brush.Border.Default");
            border.BorderThickness = new Thickness(1, 1, 1, 1);
            ApplyResource(border, Border.CornerRadiusProperty, "Radius.Md");
            border.Padding = new Thickness(12, 12, 12, 12);
            border.Margin = new Thickness(0, 0, 0, 6);

            // The first column takes the width the button in the Auto column leaves, so long
            // device names wrap instead of pushing the button off the row.
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto")
            };
            border.Child = grid;

            var info = new StackPanel
            {
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(info, 0);
            grid.Children.Add(info);

            var name = new TextBlock();
            // Path-only bindings read DisplayName and LastUsedText from the row's item, so those
            // property names must exist on it for the text to show.
            name.Bind(TextBlock.TextProperty, new Binding("DisplayName"));
            ApplyResource(name, TextBlock.FontWeightProperty, "Font.Weight.Semibold");
            ApplyResource(name, TextBlock.ForegroundProperty, "Brush.Text.Body");
            name.TextWrapping = TextWrapping.Wrap;
            info.Children.Add(name);

            var lastUsed = new TextBlock();
            lastUsed.Bind(TextBlock.TextProperty, new Binding("LastUsedText"));
            ApplyResource(lastUsed, TextBlock.ForegroundProperty, "Brush.Text.Muted");
            ApplyResource(lastUsed, TextBlock.FontSizeProperty, "Font.Size.Caption");
            info.Children.Add(lastUsed);

            var remove = new Button
            {
                Content = "片づける",
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(remove, 1);
            remove.Classes.Add("secondary");
            // The ancestor binding walks up to the nearest ItemsControl, so the command comes
            // from the list's view model, while the empty Binding on the next line passes the
            // row's own item.
            remove.Bind(Button.CommandProperty, new Binding("DataContext.RemoveIdleMobileDeviceCommand") { RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(ItemsControl) } });
            remove.Bind(Button.CommandParameterProperty, new Binding());
            grid.Children.Add(remove);

            return border;
        }

        private Control BuildVaultCandidateItem()
        {
            // The whole button is the click target. Stretching it with left-aligned content keeps
            // candidates equally wide and lets long paths wrap.
            var button = new Button
            {
                Margin = new Thickness(0, 0, 0, 6),
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Left
            };
            button.Classes.Add("secondary");
            button.Bind(Button.CommandProperty, new Binding("DataContext.UseCandidateCommand") { RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(ItemsControl) } });
            button.Bind(Button.CommandParameterProperty, new Binding());

            var content = new StackPanel();
            button.Content = content;

            var name = new TextBlock();
            // StringFormat puts DisplayName in place of {0} ahead of the fixed suffix, so a
            // candidate named "Docs" shows "Docs" followed by that text.
            name.Bind(TextBlock.TextProperty, new Binding("DisplayName") { StringFormat = "{0} を使う" });
            ApplyResource(name, TextBlock.FontWeightProperty, "Font.Weight.Semibold");
            content.Children.Add(name);

            var path = new TextBlock();
            path.Bind(TextBlock.TextProperty, new Binding("RecommendedVaultPath"));
            ApplyResource(path, TextBlock.ForegroundProperty, "Brush.Text.Muted");
            ApplyResource(path, TextBlock.FontSizeProperty, "Font.Size.Caption");
            path.TextWrapping = TextWrapping.Wrap;
            content.Children.Add(path);

            return button;
        }

        private Control BuildSegmentItem()
        {
            var row = new StackPanel
            {
                Orientation = Orientation.Horizontal
            };

            // A fixed width of 200 lines up the delete buttons across rows. Longer text is cut off
            // rather than wrapped.
            var label = new TextBlock
            {
                Width = 200
            };
            // The empty Binding shows the item itself, so segment items are displayed through
            // their string form.
            label.Bind(TextBlock.TextProperty, new Binding());
            ApplyResource(label, TextBlock.ForegroundProperty, "Brush.Text.Body");
            label.VerticalAlignment = VerticalAlignment.Center;
            row.Children.Add(label);

            var remove = new Button
            {
                Content = "削除"
            };
            remove.Classes.Add("ghost");
            // This lookup stops only at a ListBox ancestor, unlike the ItemsControl lookups above.
            remove.Bind(Button.CommandProperty, new Binding("DataContext.RemoveSegmentCommand") { RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(ListBox) } });
            remove.Bind(Button.CommandParameterProperty, new Binding());
            remove.Padding = new Thickness(8, 2, 8, 2);
            row.Children.Add(remove);

            return row;
        }

        private void ApplyResource(AvaloniaObject target, AvaloniaProperty property, string key)
        {
            // The key is resolved from this view, not from the target, and applied once with
            // SetValue. A missing key leaves the property at its default, and later resource
            // changes don't reach already built items.
            if (this.TryFindResource(key, out var value))
                target.SetValue(property, value);
        }
    }
}
