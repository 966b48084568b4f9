/*
 * Lets the Markdown viewers show images kept in the note-image store: a path in the text, relative
 * ("markdown/xxxx.png") or absolute, is resolved through MarkdownImageStore and opened as a file.
 * A path that resolves to no file shows no image.
 */
using AI_CRM.Services;
using Markdown.Avalonia.Utils;

namespace AI_CRM.Desktop.Services;

/// <summary>Markdown 本文中の画像パスを保存場所から開く IPathResolver。</summary>
public class MarkdownStorePathResolver : IPathResolver
{
    public string? AssetPathRoot { get; set; }

    public IEnumerable<string>? CallerAssemblyNames { get; set; }

    public Task<Stream?>? ResolveImageResource(string relativeOrAbsolutePath)
    {
        var path = MarkdownImageStore.ResolvePath(relativeOrAbsolutePath);
        return Task.FromResult<Stream?>(path is not null && File.Exists(path) ? File.OpenRead(path) : null);
    }
}
