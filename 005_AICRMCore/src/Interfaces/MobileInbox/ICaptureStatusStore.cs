/*
 * Reads and publishes per-capture status files, keyed by device UUID and capture id, and returns
 * outcome records.
 */
namespace AI_CRM.Core.Interfaces.MobileInbox;

/// <summary>キャプチャごとの status file の読み書き。</summary>
public interface ICaptureStatusStore
{
    CaptureStatusReadOutcome Read(string deviceUuid, string captureId);

    CaptureStatusWriteOutcome Publish(CaptureStatusPublishRequest request);
}
