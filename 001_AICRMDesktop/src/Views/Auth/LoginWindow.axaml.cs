/*
 * Binds the sign-in window to its view model, closes it when the view model asks, and loads users
 * once the window is shown.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using AI_CRM.Presentation.ViewModels.Auth;

namespace AI_CRM.Desktop.Views.Auth;

public partial class LoginWindow : Window
{
    public LoginWindow()
    {
        InitializeComponent();
    }

    public LoginWindow(LoginViewModel viewModel) : this()
    {
        DataContext = viewModel;
        // The view model's result is passed to Close, so it becomes the window's dialog result.
        viewModel.CloseRequested += result => Close(result);

        // ウィンドウ表示後にユーザー一覧を読み込んでから PIN 欄にフォーカスする
        Opened += async (_, _) =>
        {
            await viewModel.InitializeAsync();
            PinBox.Focus();
        };
    }
}
