/*
 * Builds in code the two item templates of the settings view: a rank row with a label and a remove
 * button, and a cleanup-preview row showing a name with optional move and discard sections. Each
 * template ignores its item argument and builds fresh controls for every row, relying on bindings
 * evaluated against that row's DataContext. Brushes, font sizes and weights are looked up by key
 * through Resource when a row is built.
 */
using Avalonia;
using Avalonia.Animation;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;

namespace AI_CRM.Desktop.Views.Settings;

public partial class SettingsView : UserControl
{
    /// <summary>
    /// Resolves keys starting from this view, not from the row control being built, so the keys
    /// must be reachable from the view.
    /// </summary>
    private object? Resource(string key) => this.FindResource(key);

    private IDataTemplate CreateRankItemTemplate()
    {
        return new FuncDataTemplate<object>((_, _) =>
        {
            var panel = new StackPanel
            {
                Orientation = Orientation.Horizontal
            };

            var label = new TextBlock();
            // An empty-path binding shows the row's DataContext itself, which is the rank item.
            label.Bind(TextBlock.TextProperty, new Binding());
            // The fixed width keeps the remove buttons lined up from row to row.
            label.Width = 200;
            label.SetValue(TextBlock.ForegroundProperty, Resource("Brush.Text.Body"));
            label.VerticalAlignment = VerticalAlignment.Center;
            panel.Children.Add(label);

            var removeButton = new Button
            {
                Content = "削除"
            };
            removeButton.Classes.Add("ghost");
            // The row's DataContext is the rank, so the command is reached through the nearest
            // ListBox ancestor's DataContext.
            removeButton.Bind(Button.CommandProperty, new Binding("DataContext.RemoveRankCommand") { RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(ListBox) } });
            // Passes the rank of this row, so the command knows which one to remove.
            removeButton.Bind(Button.CommandParameterProperty, new Binding());
            removeButton.Padding = new Thickness(8, 2, 8, 2);
            panel.Children.Add(removeButton);

            return panel;
        });
    }

    private IDataTemplate CreateCleanupPreviewTemplate()
    {
        return new FuncDataTemplate<object>((_, _) =>
        {
            var border = new Border();
            border.SetValue(Border.BorderBrushProperty, Resource("Brush.Border.Default"));
            // A bottom-only border draws a separator line between preview rows.
            border.BorderThickness = new Thickness(0, 0, 0, 1);
            border.Padding = new Thickness(8, 6, 8, 6);

            var content = new StackPanel();
            border.Child = content;

            var nameText = new TextBlock();
            nameText.Bind(TextBlock.TextProperty, new Binding("DisplayName"));
            nameText.SetValue(TextBlock.FontWeightProperty, Resource("Font.Weight.Semibold"));
            nameText.SetValue(TextBlock.ForegroundProperty, Resource("Brush.Text.Body"));
            content.Children.Add(nameText);

            var movePanel = new StackPanel();
            // The move section collapses when HasMove is false, and the discard section below
            // works the same way with HasDiscard.
            movePanel.Bind(IsVisibleProperty, new Binding("HasMove"));
            movePanel.Margin = new Thickness(0, 4, 0, 0);
            content.Children.Add(movePanel);

            var moveCaption = new TextBlock
            {
                Text = "メモへ移す"
            };
            moveCaption.SetValue(TextBlock.FontSizeProperty, Resource("Font.Size.Caption"));
            moveCaption.SetValue(TextBlock.ForegroundProperty, Resource("Brush.Text.Muted"));
            movePanel.Children.Add(moveCaption);

            var moveText = new TextBlock();
            moveText.Bind(TextBlock.TextProperty, new Binding("MoveText"));
            moveText.TextWrapping = TextWrapping.Wrap;
            moveText.SetValue(TextBlock.ForegroundProperty, Resource("Brush.Text.Body"));
            movePanel.Children.Add(moveText);

            var discardPanel = new StackPanel();
            discardPanel.Bind(IsVisibleProperty, new Binding("HasDiscard"));
            discardPanel.Margin = new Thickness(0, 4, 0, 0);
            content.Children.Add(discardPanel);

            var discardCaption = new TextBlock
            {
                Text = "捨てる"
            };
            discardCaption.SetValue(TextBlock.FontSizeProperty, Resource("Font.Size.Caption"));
            discardCaption.SetValue(TextBlock.ForegroundProperty, Resource("Brush.Text.Muted"));
            discardPanel.Children.Add(discardCaption);

            var discardText = new TextBlock();
            discardText.Bind(TextBlock.TextProperty, new Binding("DiscardText"));
            discardText.TextWrapping = TextWrapping.Wrap;
            discardText.SetValue(TextBlock.ForegroundProperty, Resource("Brush.Text.Muted"));
            // The strikethrough marks these items as ones that will be dropped rather than kept.
            discardText.TextDecorations = TextDecorations.Strikethrough;
            discardPanel.Children.Add(discardText);

            return border;
        });
    }
}
