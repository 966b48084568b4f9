/*
 * Loads the splash window's XAML layout; the second constructor also makes the given view model
 * its binding source.
 */
using AI_CRM.Presentation.ViewModels.Settings;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace AI_CRM.Desktop.Views.Settings;

public partial class SyncSplashWindow : Window
{
    public SyncSplashWindow()
    {
        AvaloniaXamlLoader.Load(this);
    }

    /// <summary>
    /// Chains to the parameterless constructor, so the layout is loaded before DataContext is
    /// assigned.
    /// </summary>
    public SyncSplashWindow(SyncSplashViewModel viewModel) : this()
    {
        DataContext = viewModel;
    }
}
