/*
 * Holds a memo's header, subheader and Markdown body as fixed display values.
 */
namespace AI_CRM.Desktop.ViewModels.Spike;

// Markdown.Avalonia スパイク用のメモ表示モデル。
public sealed class SpikeMemoItem
{
    public string Header { get; init; } = string.Empty;
    public string SubHeader { get; init; } = string.Empty;
    public string Markdown { get; init; } = string.Empty;
}
