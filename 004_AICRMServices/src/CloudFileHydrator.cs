/*
 * Makes a synced-folder file locally available before it is read. A file the platform detector does
 * not report as a cloud placeholder returns at once. For a placeholder, reading its first byte on a
 * worker thread asks the sync client to download it, and the detector is polled until the file is
 * whole or the timeout passes, which throws TimeoutException.
 */
using AI_CRM.Core.Interfaces;

namespace AI_CRM.Services;

/// <summary>クラウド同期フォルダのファイルを、実体がダウンロードされるまで待つ。</summary>
public sealed class CloudFileHydrator : ICloudFileHydrator
{
    private static readonly TimeSpan PollInterval = TimeSpan.FromMilliseconds(500);

    private readonly IPlaceholderDetector _detector;

    public CloudFileHydrator(IPlaceholderDetector detector)
    {
        _detector = detector;
    }

    public async Task EnsureHydratedAsync(string path, TimeSpan timeout, CancellationToken ct)
    {
        if (!_detector.IsPlaceholder(path)) return;

        _ = Task.Run(() =>
        {
            try
            {
                using var stream = File.OpenRead(path);
                stream.ReadByte();
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // 失敗しても下の待機でタイムアウトとして扱う。
            }
        }, CancellationToken.None);

        var deadline = DateTime.UtcNow + timeout;
        while (_detector.IsPlaceholder(path))
        {
            if (DateTime.UtcNow >= deadline)
                throw new TimeoutException($"クラウドからのダウンロードが時間内に終わりませんでした: {path}");
            await Task.Delay(PollInterval, ct).ConfigureAwait(false);
        }
    }
}
