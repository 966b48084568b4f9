/*
 * Builds an immutable record of one verified image from the sidecar's declared name and hash, a
 * byte length supplied by the caller, and the width and height of an accepted image inspection.
 * The private constructor leaves From as the only way to create one, so every instance has passed
 * the acceptance check.
 */
using AI_CRM.Core.MobileInbox.Documents;
using AI_CRM.Core.MobileInbox.Validation;

namespace AI_CRM.Core.MobileInbox.Verification;

/// <summary>
/// 検証済み画像 1 ファイル (sidecar)。寸法・バイト長・hash が全部決まってからだけ出来る。値を組むだけで、ストレージは触らない。
/// </summary>
public sealed record VerifiedFile
{
    private VerifiedFile(string fileName, string sourcePath, long bytes, string sha256, int width, int height)
    {
        FileName = fileName;
        SourcePath = sourcePath;
        Bytes = bytes;
        Sha256 = sha256;
        Width = width;
        Height = height;
    }

    /// <summary>
    /// sidecar の宣言と受理された画像検査結果から組む。<paramref name="inspection"/>を受理された値に絞ったのは、
    /// 受理されていない寸法・検査結果を検証済みファイルへ届かせないため。
    /// </summary>
    public static VerifiedFile From(SidecarSide side, string sourcePath, long actualBytes, ImageInspection inspection)
    {
        ArgumentNullException.ThrowIfNull(side);
        ArgumentNullException.ThrowIfNull(inspection);
        if (!inspection.IsAccepted)
        {
            throw new ArgumentException("受理されていない画像検査結果から検証済みファイルは作れません。", nameof(inspection));
        }
        // The byte count is the caller's actualBytes, not a sidecar value; sourcePath is stored
        // without a null check.
        return new VerifiedFile(side.FileName, sourcePath, actualBytes, side.Sha256, inspection.Width, inspection.Height);
    }

    public string FileName { get; }
    public string SourcePath { get; }
    public long Bytes { get; }
    public string Sha256 { get; }
    public int Width { get; }
    public int Height { get; }
}
