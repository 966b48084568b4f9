/*
 * Tells the person at the PC whether the inbox folder they typed or picked can be reached, before
 * a phone is set up. The path is normalized as the resolver normalizes the saved setting. The
 * check runs off the calling thread, because a cloud or network folder can be slow to answer.
 */
using AI_CRM.Core.Interfaces.MobileInbox;

namespace AI_CRM.Services.MobileInbox;

/// <summary>Describes the reachability of an inbox folder and how many phones are connected.</summary>
public sealed class MobileInboxStatusDescriber : IMobileInboxStatusDescriber
{
    private readonly IMobileInboxFileSystem _fileSystem;
    private readonly IPcIdentityService _pc;

    public MobileInboxStatusDescriber(IMobileInboxFileSystem fileSystem, IPcIdentityService pc)
    {
        _fileSystem = fileSystem;
        _pc = pc;
    }

    /// <inheritdoc />
    public Task<MobileInboxStatusDescription> DescribeAsync(string configuredPath, CancellationToken cancellationToken = default) =>
        Task.Run(() => Describe(configuredPath, cancellationToken), cancellationToken);

    private MobileInboxStatusDescription Describe(string configuredPath, CancellationToken cancellationToken)
    {
        var root = MobileInboxPathResolver.Normalize(configuredPath);
        if (root is null)
        {
            return new MobileInboxStatusDescription("スマホからの受け取り用のフォルダはまだ設定されていません。", Succeeded: true, IsConfigured: false);
        }

        try
        {
            if (!_fileSystem.DirectoryExists(root))
            {
                return new MobileInboxStatusDescription(
                    "受け取り用のフォルダが見つかりません。フォルダの場所と、クラウドの同期が動いているかをご確認ください。",
                    Succeeded: false, IsConfigured: true);
            }

            var count = MobileInboxScanner.FindBound(_fileSystem, root, _pc.PcUuid, cancellationToken).Count;
            return new MobileInboxStatusDescription(
                count == 0
                    ? "受け取り用のフォルダに接続できています。まだスマホはつながっていません。"
                    : $"受け取り用のフォルダに接続できています。つながっているスマホ: {count} 台",
                Succeeded: true, IsConfigured: true);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return new MobileInboxStatusDescription(
                "受け取り用のフォルダを読み取れませんでした。フォルダへのアクセス権と、クラウドの同期をご確認ください。",
                Succeeded: false, IsConfigured: true);
        }
    }
}
