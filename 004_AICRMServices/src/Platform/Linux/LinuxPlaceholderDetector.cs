/*
 * Linux has no cloud-file placeholders that the app knows of: every file counts as present.
 */
using AI_CRM.Core.Interfaces;

namespace AI_CRM.Services.Platform.Linux;

/// <summary>Linux 用のプレースホルダ検出（常に「ダウンロード済み」）。</summary>
public sealed class LinuxPlaceholderDetector : IPlaceholderDetector
{
    public bool IsPlaceholder(string path) => false;
}
