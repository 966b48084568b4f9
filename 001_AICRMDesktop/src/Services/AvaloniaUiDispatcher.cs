/*
 * Posts work to Avalonia's UI thread, so view models can update bound properties from events
 * raised on background threads.
 */
using Avalonia.Threading;
using AI_CRM.Presentation.Abstractions;

namespace AI_CRM.Desktop.Services;

/// <summary>IUiDispatcher の Avalonia 実装。</summary>
public class AvaloniaUiDispatcher : IUiDispatcher
{
    /// <summary>UI スレッドのキューに積む（呼び出し元が UI スレッドでも後から実行される）。</summary>
    public void Post(Action action) => Dispatcher.UIThread.Post(action);
}
