/*
 * Builds code-defined row templates for the customer detail lists: names, phone numbers, e-mail
 * addresses, social accounts, custom fields and events. Each template ignores its data arguments
 * and builds fresh controls for every row. Those controls inherit the row item as their
 * DataContext, so the bindings resolve against that item's Name, Kind, FieldName and Value. Button
 * and selection events go to the class's own handlers, and most delete buttons share one factory.
 */
using AI_CRM.Presentation.ViewModels.Customers;
using CommunityToolkit.Mvvm.Input;
using System;
using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Threading;
using Markdown.Avalonia;
using Avalonia.Markup.Xaml;

namespace AI_CRM.Desktop.Views.Customers;

public partial class CustomerDetailView : UserControl
{
    // 名前の一覧行
    private IDataTemplate CreateNameTemplate() =>
        new FuncDataTemplate<object>((_, _) =>
        {
            var text = new TextBlock();
            // The path is relative to the row item, so this shows that item's Name.
            text.Bind(TextBlock.TextProperty, new Binding("Name"));
            return text;
        });

    // 電話番号の削除ボタン
    private IDataTemplate CreatePhoneNumberDeleteTemplate() =>
        new FuncDataTemplate<object>((_, _) => CreateDeleteButton(RemovePhoneNumber_Click));

    // メールアドレスの削除ボタン
    private IDataTemplate CreateEmailAddressDeleteTemplate() =>
        new FuncDataTemplate<object>((_, _) => CreateDeleteButton(RemoveEmailAddress_Click));

    // SNS 種別の選択
    private IDataTemplate CreateSnsKindTemplate() =>
        new FuncDataTemplate<object>((_, _) =>
        {
            var combo = new ComboBox();
            // OneWay only displays the item's Kind; a user's pick is not written back by the
            // binding and reaches the item only through the SelectionChanged handler.
            combo.Bind(ComboBox.SelectedItemProperty, new Binding("Kind") { Mode = BindingMode.OneWay });
            combo.ItemsSource = CustomerDetailViewModel.SnsKinds;
            combo.SelectionChanged += SnsKindCombo_SelectionChanged;
            combo.BorderThickness = new Thickness(0, 0, 0, 0);
            // The alpha byte is 00, so the brush is fully transparent and the row background shows
            // through.
            combo.Background = new ImmutableSolidColorBrush(0x00FFFFFFu);
            combo.HorizontalAlignment = HorizontalAlignment.Stretch;
            combo.Padding = new Thickness(4, 2, 4, 2);
            combo.VerticalAlignment = VerticalAlignment.Center;
            return combo;
        });

    // SNS アカウントの操作（開く／削除）
    private IDataTemplate CreateSnsActionsTemplate() =>
        new FuncDataTemplate<object>((_, _) =>
        {
            var panel = new StackPanel { Orientation = Orientation.Horizontal };

            // Styled with the "secondary" class so it looks different from the ghost-styled delete
            // button placed after it in the same horizontal panel.
            var open = new Button
            {
                Content = "開く",
                Padding = new Thickness(6, 2, 6, 2),
                Margin = new Thickness(2, 2, 2, 2)
            };
            open.Classes.Add("secondary");
            open.Click += OpenSns_Click;
            panel.Children.Add(open);

            panel.Children.Add(CreateDeleteButton(RemoveSnsAccount_Click));
            return panel;
        });

    // カスタム項目（項目名と値）
    private IDataTemplate CreateCustomFieldTemplate() =>
        new FuncDataTemplate<object>((_, _) =>
        {
            var panel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Margin = new Thickness(0, 6, 0, 6)
            };

            var label = new TextBlock
            {
                Width = 160,
                VerticalAlignment = VerticalAlignment.Center,
                FontWeight = FontWeight.SemiBold
            };
            label.Bind(TextBlock.TextProperty, new Binding("FieldName"));
            // If the resource is missing or is not a brush, the label keeps its default
            // foreground.
            if (this.FindResource("Brush.Text.Secondary") is IBrush secondary)
                label.Foreground = secondary;
            panel.Children.Add(label);

            // The fixed widths (160 label, 300 box) line up the values across rows.
            var value = new TextBox { Width = 300 };
            // TwoWay writes each edit straight back to the row item's Value.
            value.Bind(TextBox.TextProperty, new Binding("Value") { Mode = BindingMode.TwoWay });
            panel.Children.Add(value);

            return panel;
        });

    // イベントの削除ボタン
    private IDataTemplate CreateEventDeleteTemplate() =>
        new FuncDataTemplate<object>((_, _) =>
        {
            // Built inline rather than through CreateDeleteButton, so this button has tighter
            // padding (4 instead of 6) and no margin.
            var button = new Button
            {
                Content = "削除",
                Padding = new Thickness(4, 2, 4, 2)
            };
            button.Classes.Add("ghost");
            button.Click += RemoveEvent_Click;
            return button;
        });

    /// <summary>
    /// Each call creates a new button and subscribes the given handler to it, so every row owns its
    /// own subscription.
    /// </summary>
    private static Button CreateDeleteButton(EventHandler<RoutedEventArgs> onClick)
    {
        var button = new Button
        {
            Content = "削除",
            Padding = new Thickness(6, 2, 6, 2),
            Margin = new Thickness(2, 2, 2, 2)
        };
        button.Classes.Add("ghost");
        button.Click += onClick;
        return button;
    }
}
