/*
 * Lets only one copy of the program use a data folder: the first copy holds an exclusive lock on
 * "app.lock" there until it exits, and a second copy retries until the timeout runs out. The lock
 * belongs to the open file, so it also goes away when a copy ends without disposing it.
 */
using AI_CRM.Core.Services;

namespace AI_CRM.Desktop.Services;

/// <summary>多重起動の防止。</summary>
public interface ISingleInstanceGuard
{
    /// <summary>ロックを取る。timeout の間に取れなければ false（他のコピーが起動中）。</summary>
    bool TryAcquire(TimeSpan timeout);
}

/// <summary>データフォルダのロックファイルによる多重起動の防止。</summary>
public sealed class DesktopSingleInstanceGuard : ISingleInstanceGuard, IDisposable
{
    private static readonly TimeSpan RetryInterval = TimeSpan.FromMilliseconds(250);
    private FileStream? _lock;

    public bool TryAcquire(TimeSpan timeout)
    {
        var path = Path.Combine(AppDataPath.GetDir(), "app.lock");
        var deadline = DateTime.UtcNow + timeout;
        while (true)
        {
            try
            {
                // FileShare.None makes the open fail while another process holds the file.
                _lock = new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
                return true;
            }
            catch (IOException) when (DateTime.UtcNow < deadline)
            {
                Thread.Sleep(RetryInterval);
            }
            catch (IOException)
            {
                return false;
            }
        }
    }

    public void Dispose()
    {
        _lock?.Dispose();
        _lock = null;
    }
}
