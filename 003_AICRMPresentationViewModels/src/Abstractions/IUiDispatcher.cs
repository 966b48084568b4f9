/*
 * Queues work onto the UI thread, so background events can update bound properties safely.
 */
namespace AI_CRM.Presentation.Abstractions;

/// <summary>UI スレッドへの受け渡し。</summary>
public interface IUiDispatcher
{
    /// <summary>UI スレッドで後から実行する。</summary>
    void Post(Action action);
}
