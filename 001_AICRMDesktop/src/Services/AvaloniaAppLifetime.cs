/*
 * Ends the application through Avalonia's classic desktop lifetime and does nothing when there is
 * no current Application or it runs under another lifetime. A call from outside the UI thread is
 * posted and returns immediately, so shutdown then happens later rather than before Shutdown
 * returns.
 */
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Threading;
using AI_CRM.Presentation.Abstractions;

namespace AI_CRM.Desktop.Services;

/// <summary>
/// PresentationLocator.AppLifetime の Avalonia 実装。
/// IClassicDesktopStyleApplicationLifetime.Shutdown() を呼び出してアプリを終了させる。
///
/// スレッドセーフ対策: Shutdown は UI スレッドからの呼び出しを期待するため、
/// CheckAccess で確認してから直接呼ぶ。別スレッドからの場合は Dispatcher 経由で Post する。
/// </summary>
public class AvaloniaAppLifetime : IAppLifetime
{
    /// <summary>アプリケーションを終了する。</summary>
    public void Shutdown()
    {
        var lifetime = Application.Current?.ApplicationLifetime;
        if (lifetime is not IClassicDesktopStyleApplicationLifetime desktop)
            return;

        if (Dispatcher.UIThread.CheckAccess())
        {
            desktop.Shutdown();
        }
        else
        {
            Dispatcher.UIThread.Post(() => desktop.Shutdown());
        }
    }
}
