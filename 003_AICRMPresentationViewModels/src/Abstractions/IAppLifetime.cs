/*
 * Ends the application from a view model, for example after a restore that needs a restart.
 */
namespace AI_CRM.Presentation.Abstractions;

/// <summary>アプリの終了。</summary>
public interface IAppLifetime
{
    void Shutdown();
}
