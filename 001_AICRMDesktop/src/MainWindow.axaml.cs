/*
 * Code-behind for the main window: sets the MainViewModel as DataContext and checks with the
 * current view before a user-initiated close. If the current view implements ILeaveGuard, the
 * first close is cancelled and the guard is awaited. On approval, a flag is set and Close runs
 * again, and that second pass returns early. The click handlers swap the current view for
 * service-resolved view models or show build info. The parameterless constructor leaves both
 * services null, so the handlers check them first.
 */
using System;
using System.Reflection;
using Avalonia.Controls;
using Avalonia.Interactivity;
using AI_CRM.Desktop.ViewModels.Spike;
using AI_CRM.Presentation.Abstractions;
using AI_CRM.Presentation.ViewModels;
using Microsoft.Extensions.DependencyInjection;

namespace AI_CRM.Desktop
{
    public partial class MainWindow : Window
    {
        private readonly IDialogService _dialogService;
        private readonly IServiceProvider _serviceProvider;
        /// <summary>
        /// Set only after the guard approves, so the follow-up Close skips the prompt instead of
        /// asking again.
        /// </summary>
        private bool _closeConfirmed;

        public MainWindow()
        {
            InitializeComponent();
        }

        public MainWindow(MainViewModel viewModel, IDialogService dialogService, IServiceProvider serviceProvider)
            : this()
        {
            DataContext = viewModel;
            _dialogService = dialogService;
            _serviceProvider = serviceProvider;
        }

        protected override async void OnClosing(WindowClosingEventArgs e)
        {
            base.OnClosing(e);
            // Also returns when another handler has already cancelled the close.
            if (_closeConfirmed || e.Cancel)
            {
                return;
            }

            // Only the user's own close is guarded; closes for any other reason go through without
            // asking.
            if (e.CloseReason != WindowCloseReason.WindowClosing)
            {
                return;
            }

            if (DataContext is not MainViewModel mainVm)
            {
                return;
            }

            // OnClosing の戻り値は async ではためないので、ガード応答を待ってから
            // 改めて Close する（確認ダイアログの応答中はウィンドウは閉じない）
            if (mainVm.CurrentView is not Presentation.ViewModels.Base.ILeaveGuard)
            {
                return;
            }
            // Cancelled before the await because the event has already returned once the await
            // yields.
            e.Cancel = true;
            // If the guard declines, the window stays open and the flag stays false, so the next
            // close asks again.
            if (await mainVm.CanLeaveCurrentViewAsync(true))
            {
                _closeConfirmed = true;
                Close();
            }
        }

        private void OnDataGridSpikeClick(object sender, RoutedEventArgs e)
        {
            if (DataContext is MainViewModel vm && _serviceProvider != null)
            {
                vm.CurrentView = _serviceProvider.GetRequiredService<DataGridSpikeViewModel>();
            }
        }

        private void OnMarkdownSpikeClick(object sender, RoutedEventArgs e)
        {
            if (DataContext is MainViewModel vm && _serviceProvider != null)
            {
                vm.CurrentView = _serviceProvider.GetRequiredService<MarkdownSpikeViewModel>();
            }
        }

        private async void OnAboutClick(object sender, RoutedEventArgs e)
        {
            if (_dialogService == null) return;
            var asm = Assembly.GetEntryAssembly();
            var version = asm?.GetName().Version;
            var company = asm?.GetCustomAttribute<AssemblyCompanyAttribute>()?.Company ?? string.Empty;
            await _dialogService.InfoAsync(
                $"えにし 〜お客様ノート〜（Avalonia 移植ビルド）\n\n" +
                $"バージョン: v{version?.ToString(3)}\n" +
                $"開発元: {company}\n\n" +
                $"このビルドは Avalonia 移行中のシェルです。\n" +
                $"各画面は M2 以降で順次移植されます（WPF 版は従来どおり利用できます）。",
                "移植ビルド情報");
        }
    }
}
