/*
 * macOS cloud-file placeholders (iCloud Drive, File Provider clients) are "dataless" files: the
 * SF_DATALESS flag stays set until their content is downloaded.
 */
using System.Runtime.Versioning;
using AI_CRM.Core.Interfaces;
using AI_CRM.Services.Platform.MacOS.Native;

namespace AI_CRM.Services.Platform.MacOS;

/// <summary>macOS 用のプレースホルダ検出（SF_DATALESS フラグ）。</summary>
[SupportedOSPlatform("macos")]
public sealed class MacPlaceholderDetector : IPlaceholderDetector
{
    public bool IsPlaceholder(string path) =>
        DarwinFileNative.TryGetCommonFlags(path, out var flags) && (flags & DarwinFileNative.SfDataless) != 0;
}
