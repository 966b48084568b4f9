/*
 * Routes the viewer's image paths through a local-store resolver and starts the view model's
 * asynchronous initialization whenever the DataContext becomes that view model.
 */
using Avalonia.Controls;

namespace AI_CRM.Desktop.Views.Spike;

using AI_CRM.Desktop.ViewModels.Spike;

/// <summary>Markdown.Avalonia スパイク画面（ホスト DataContext から ViewModel を取得して初期化）。</summary>
public partial class MarkdownSpikeView : UserControl
{
    private MarkdownSpikeViewModel? _vm;

    public MarkdownSpikeView()
    {
        InitializeComponent();

        // Must follow InitializeComponent, which creates MdViewer from the markup.
        MdViewer.Plugins.PathResolver = new Services.MarkdownStorePathResolver();

        DataContextChanged += OnDataContextChanged;
    }

    /// <summary>DataContext が変化した場合に ViewModel を取る初期化操作をキック。</summary>
    private void OnDataContextChanged(object? sender, System.EventArgs e)
    {
        _vm = DataContext as MarkdownSpikeViewModel;
        if (_vm == null)
        {
            return;
        }

        // Fire-and-forget: this handler doesn't await it, so failures aren't seen here, and every
        // matching DataContext change runs it again.
        _ = _vm.InitializeAsync();
    }
}
