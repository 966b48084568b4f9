/*
 * Headless run of the desktop program: the services are registered by App.ConfigureServices as at
 * start, the start-up gates run on a fresh data folder (trial licence, owner signed in), and the
 * main window from DI opens every screen its sidebar offers and every section of the settings
 * screen. Avalonia's binding and resource warnings are collected meanwhile; a missing resource
 * (StaticResource throws while a view loads), a view without a template (the placeholder view)
 * or a binding to a member that does not exist fails the test.
 */
using AI_CRM.Desktop;
using AI_CRM.Core.Domain.Entities;
using AI_CRM.Core.Interfaces;
using AI_CRM.Desktop.Views;
using AI_CRM.Desktop.Views.Settings;
using AI_CRM.Presentation.Services;
using AI_CRM.Presentation.ViewModels;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Logging;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Xunit;

[assembly: AvaloniaTestApplication(typeof(AI_CRM.Tests.Desktop.HeadlessDesktopApp))]

namespace AI_CRM.Tests.Desktop;

/// <summary>The program's App on the headless platform (no desktop lifetime, so App starts no host itself).</summary>
public static class HeadlessDesktopApp
{
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
}

[Collection("UserFoldersCollection")]
public class DesktopScreensTests
{
    [AvaloniaFact]
    public async Task MainWindowOpensEverySidebarScreenAndSettingsSection()
    {
        var userConfig = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
        var dir = Directory.CreateTempSubdirectory("aicrm-ui-").FullName;
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", dir);
        try
        {
            await OpenEveryScreenAsync();
        }
        finally
        {
            Logger.Sink = null;
            SqliteConnection.ClearAllPools();
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", userConfig);
            Directory.Delete(dir, true);
        }
    }

    private static async Task OpenEveryScreenAsync()
    {
        var log = new WarningLog();
        Logger.Sink = log;

        using var host = Host.CreateDefaultBuilder()
            .ConfigureServices(((App)Application.Current!).ConfigureServices)
            .Build();
        var startup = host.Services.GetRequiredService<AppStartupSequence>();
        Assert.True(await startup.RunStartupGatesAsync());
        // One customer with a meeting record, so the list's cell templates are realised too.
        using (var scope = host.Services.CreateScope())
        {
            var customer = await scope.ServiceProvider.GetRequiredService<ICustomerRepository>()
                .AddAsync(new Customer { LastName = "山田", FirstName = "太郎", Company = "山田商店", Rank = "A", Region = "関東" });
            await scope.ServiceProvider.GetRequiredService<IMeetingRecordRepository>()
                .AddAsync(new MeetingRecord { CustomerId = customer.Id, Title = "初回訪問", MeetingAt = DateTime.Today, MarkdownBody = "- 来月 再訪" });
        }

        var window = host.Services.GetRequiredService<MainWindow>();
        window.Show();
        await SettleAsync();
        var main = (MainViewModel)window.DataContext!;

        var sidebar = window.GetVisualDescendants().OfType<Button>()
            .Where(b => b.Classes.Contains("sidebar") && b.IsVisible && b.Command is not null
                        && !ReferenceEquals(b.Command, main.OpenManualCommand))
            .ToList();
        Assert.Equal(9, sidebar.Count);

        foreach (var button in sidebar)
        {
            button.Command!.Execute(null);
            await SettleAsync();
            var view = CurrentViewControl(window, main);
            Assert.False(view is PlaceholderView, $"{button.Content}: no view for {main.CurrentView.GetType().Name}");

            // 設定画面はタブ（節）を順に開く。
            if (view is SettingsView)
            {
                var tabs = view.GetVisualDescendants().OfType<TabControl>().First();
                Assert.True(tabs.ItemCount >= 8);
                for (var i = 0; i < tabs.ItemCount; i++)
                {
                    tabs.SelectedIndex = i;
                    await SettleAsync();
                }
            }
        }

        window.Close();
        Assert.Empty(log.Errors);
    }

    private static Control? CurrentViewControl(Window window, MainViewModel main) =>
        window.GetVisualDescendants().OfType<ContentPresenter>()
            .First(p => ReferenceEquals(p.Content, main.CurrentView)).Child;

    /// <summary>Lets loads started by a navigation finish and the new view lay itself out.</summary>
    private static async Task SettleAsync()
    {
        for (var i = 0; i < 10; i++)
        {
            await Task.Delay(50);
            Dispatcher.UIThread.RunJobs();
            AvaloniaHeadlessPlatform.ForceRenderTimerTick();
        }
    }

    /// <summary>Binding and resource problems Avalonia reports as warnings or errors.</summary>
    private sealed class WarningLog : ILogSink
    {
        public List<string> Errors { get; } = new();

        public bool IsEnabled(LogEventLevel level, string area) =>
            level >= LogEventLevel.Warning && area is LogArea.Binding or LogArea.Property;

        public void Log(LogEventLevel level, string area, object? source, string messageTemplate) =>
            Log(level, area, source, messageTemplate, Array.Empty<object?>());

        public void Log(LogEventLevel level, string area, object? source, string messageTemplate, params object?[] propertyValues)
        {
            // A null link in a path (nothing selected yet) is normal; a missing member or resource is not.
            if (IsEnabled(level, area) && !propertyValues.Contains("Value is null."))
                Errors.Add($"[{area}] {source}: {messageTemplate} {string.Join(" | ", propertyValues)}");
        }
    }
}
