/*
 * Builds a modal message window whose glyph and button row are set once in the constructor, after
 * the parameterless constructor has loaded the markup's named controls. Each button stores its
 * answer in Result and closes the window with that same value. CreateStandalone makes a single-OK
 * window without an icon choice.
 */
using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Controls;
using AI_CRM.Presentation.Abstractions;

namespace AI_CRM.Desktop.Views.Dialogs;

public partial class MessageDialogWindow : Window
{
    /// <summary>
    /// Stays null if the window is closed any way other than a button click.
    /// </summary>
    public DialogResult? Result { get; private set; }

    public MessageDialogWindow()
    {
        InitializeComponent();
    }

    public MessageDialogWindow(string message, string title, DialogButtons buttons, DialogIcon icon)
        : this()
    {
        Title = title;
        MessageText.Text = message;
        // Every other value, including None, falls back to the info glyph.
        IconText.Text = icon switch
        {
            DialogIcon.Warning => "⚠️",
            DialogIcon.Error => "⛔",
            DialogIcon.Question => "❓",
            _ => "ℹ️"
        };

        BuildButtons(buttons);
    }

    public static MessageDialogWindow CreateStandalone(string message, string title)
    {
        // The initializer runs after the constructor, so these replace the markup's
        // centre-on-owner and hidden-taskbar settings.
        return new MessageDialogWindow(message, title, DialogButtons.Ok, DialogIcon.None)
        {
            WindowStartupLocation = WindowStartupLocation.CenterScreen,
            ShowInTaskbar = true
        };
    }

    private void BuildButtons(DialogButtons buttons)
    {
        // Buttons appear left to right in call order, so the affirmative answer always comes
        // first.
        switch (buttons)
        {
            case DialogButtons.OkCancel:
                AddButton("OK", DialogResult.Ok, primary: true, isDefault: true);
                AddButton("キャンセル", DialogResult.Cancel, primary: false, isCancel: true);
                break;
            case DialogButtons.YesNo:
                AddButton("はい", DialogResult.Yes, primary: true, isDefault: true);
                AddButton("いいえ", DialogResult.No, primary: false, isCancel: true);
                break;
            case DialogButtons.YesNoCancel:
                AddButton("はい", DialogResult.Yes, primary: true, isDefault: true);
                // No has neither flag, so Escape answers Cancel here, never No.
                AddButton("いいえ", DialogResult.No, primary: false);
                AddButton("キャンセル", DialogResult.Cancel, primary: false, isCancel: true);
                break;
            default:
                // Covers Ok and any unlisted value; Enter and Escape both answer Ok.
                AddButton("OK", DialogResult.Ok, primary: true, isDefault: true, isCancel: true);
                break;
        }
    }

    private void AddButton(
        string caption,
        DialogResult result,
        bool primary,
        bool isDefault = false,
        bool isCancel = false)
    {
        var button = new Button
        {
            Content = caption,
            MinWidth = 88,
            IsDefault = isDefault,
            IsCancel = isCancel,
            HorizontalContentAlignment = HorizontalAlignment.Center
        };
        button.Classes.Add(primary ? "primary" : "secondary");
        button.Click += (_, _) =>
        {
            Result = result;
            // Close(result) also hands the answer to an awaited ShowDialog call.
            Close(result);
        };

        ButtonsPanel.Children.Add(button);
    }
}
