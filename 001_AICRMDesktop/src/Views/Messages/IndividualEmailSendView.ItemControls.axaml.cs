/*
 * Builds, in code, the small controls for the email screen: text pills styled by the
 * placeholderPill class, a wrapping panel to hold them, and a ghost-styled button whose click goes
 * to RemoveAttachmentButton_Click.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Media;

namespace AI_CRM.Desktop.Views.Messages;

public partial class IndividualEmailSendView : UserControl
{
    /// <summary>プレースホルダを表示するピル (項目自体をテキストとして表示)。</summary>
    private Control BuildPlaceholderPill()
    {
        var border = new Border();
        border.Classes.Add("placeholderPill");

        var text = new TextBlock();
        border.Child = text;
        // An empty Binding takes the whole DataContext as its source, so each pill shows as text
        // the item it was created for.
        text.Bind(TextBlock.TextProperty, new Binding());
        text.FontSize = 11d;
        // The lookup searches from this view upward; if the key is missing, Foreground stays unset
        // and is inherited.
        if (this.TryFindResource("Brush.Text.Body", out var brush))
            text.Foreground = brush as IBrush;

        return border;
    }

    /// <summary>プレースホルダ一覧を折り返して並べるパネル。</summary>
    private static Panel BuildPlaceholderPanel()
    {
        return new WrapPanel();
    }

    /// <summary>一覧用のプレースホルダピル。</summary>
    private Control BuildListPlaceholderPill()
    {
        var border = new Border();
        border.Classes.Add("placeholderPill");

        var text = new TextBlock();
        border.Child = text;
        // Same setup as BuildPlaceholderPill, so both pill kinds look alike.
        text.Bind(TextBlock.TextProperty, new Binding());
        text.FontSize = 11d;
        if (this.TryFindResource("Brush.Text.Body", out var brush))
            text.Foreground = brush as IBrush;

        return border;
    }

    /// <summary>添付ファイルの削除ボタン。</summary>
    private Control BuildRemoveAttachmentButton()
    {
        var button = new Button
        {
            Content = "削除"
        };
        button.Classes.Add("ghost");
        button.Click += RemoveAttachmentButton_Click;
        button.Padding = new Thickness(4d, 2d, 4d, 2d);
        return button;
    }
}
