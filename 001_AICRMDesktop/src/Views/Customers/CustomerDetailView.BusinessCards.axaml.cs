/*
 * Builds in code the controls for one business-card row and for one image preview. Every control
 * gets its data only through bindings on its data context (IsPdf, FileName, ScannedAtLabel, or the
 * whole item). Brushes and the converter are looked up by resource key on this view, so a key that
 * does not resolve leaves that brush or converter null.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;

namespace AI_CRM.Desktop.Views.Customers;

public partial class CustomerDetailView : UserControl
{
    /// <summary>
    /// The column widths Auto,*,Auto,Auto give the icon and both buttons their natural size while
    /// the name column takes the rest. This is why a long file name trims with an ellipsis instead
    /// of pushing the buttons out.
    /// </summary>
    private Control BuildBusinessCardItem()
    {
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto,Auto") };

        var iconPanel = new Panel
        {
            Margin = new Thickness(0, 0, 8, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(iconPanel, 0);

        var imageIcon = new TextBlock { FontSize = 20, Text = "🖼" };
        // Both icons overlap in one Panel, and the negated binding makes exactly one of them
        // visible. A row with IsPdf true shows only the document icon.
        imageIcon.Bind(Visual.IsVisibleProperty, new Binding("!IsPdf"));
        iconPanel.Children.Add(imageIcon);

        var pdfIcon = new TextBlock { FontSize = 20, Text = "📄" };
        pdfIcon.Bind(Visual.IsVisibleProperty, new Binding("IsPdf"));
        iconPanel.Children.Add(pdfIcon);

        grid.Children.Add(iconPanel);

        var infoPanel = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(infoPanel, 1);

        var fileName = new TextBlock
        {
            FontWeight = FontWeight.SemiBold,
            FontSize = 11,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        fileName.Bind(TextBlock.TextProperty, new Binding("FileName"));
        infoPanel.Children.Add(fileName);

        var scannedAt = new TextBlock
        {
            FontSize = 10,
            Foreground = this.FindResource("Brush.Text.Muted") as IBrush
        };
        scannedAt.Bind(TextBlock.TextProperty, new Binding("ScannedAtLabel"));
        infoPanel.Children.Add(scannedAt);

        grid.Children.Add(infoPanel);

        var openButton = new Button
        {
            Content = "開く",
            Padding = new Thickness(6, 2, 6, 2),
            FontSize = 11,
            Margin = new Thickness(0, 0, 4, 0)
        };
        Grid.SetColumn(openButton, 2);
        openButton.Classes.Add("secondary");
        // Listening on both the Direct and Bubble routes lets the handler receive the click raised
        // by this button.
        openButton.AddHandler(Button.ClickEvent, OpenBusinessCard_Click, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        grid.Children.Add(openButton);

        var deleteButton = new Button
        {
            Content = "削除",
            Padding = new Thickness(6, 2, 6, 2),
            FontSize = 11
        };
        Grid.SetColumn(deleteButton, 3);
        deleteButton.Classes.Add("ghost");
        deleteButton.AddHandler(Button.ClickEvent, DeleteBusinessCard_Click, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        grid.Children.Add(deleteButton);

        // Only a bottom border is drawn, which puts a divider line between stacked rows.
        return new Border
        {
            BorderBrush = this.FindResource("Brush.Border.Default") as IBrush,
            BorderThickness = new Thickness(0, 0, 0, 1),
            Padding = new Thickness(4, 6, 4, 6),
            Child = grid
        };
    }

    private Control BuildBusinessCardPreview()
    {
        var image = new Image { Stretch = Stretch.Uniform };
        // A Binding without a path passes the whole data context to the converter, so the item
        // itself is what gets turned into the image source.
        image.Bind(Image.SourceProperty, new Binding
        {
            Converter = this.FindResource("PathToBitmapConverter") as IValueConverter
        });
        RenderOptions.SetBitmapInterpolationMode(image, BitmapInterpolationMode.HighQuality);

        return new Border
        {
            BorderBrush = this.FindResource("Brush.Border.Default") as IBrush,
            BorderThickness = new Thickness(1),
            Background = this.FindResource("Brush.Surface.Default") as IBrush,
            Margin = new Thickness(0, 0, 0, 8),
            Child = image
        };
    }
}
