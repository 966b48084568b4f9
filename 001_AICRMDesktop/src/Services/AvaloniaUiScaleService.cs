/*
 * Keeps the display scale of the windows (1.0 = 100 %) in the secure settings under "ui_scale" and
 * applies it through a LayoutTransformControl: a window whose content already is one (the customer
 * window) gets its transform set, any other window gets its content wrapped in one. Windows it has
 * scaled are remembered until they close, so a change from the settings screen reaches the open
 * windows at once.
 */
using System.Globalization;
using Avalonia.Controls;
using Avalonia.Media;
using AI_CRM.Core.Interfaces;
using AI_CRM.Presentation.Abstractions;

namespace AI_CRM.Desktop.Services;

/// <summary>IUiScaleService の Avalonia 実装。</summary>
public class AvaloniaUiScaleService : IUiScaleService
{
    private const string SettingKey = "ui_scale";
    private readonly ISecureSettingsService _settings;
    private readonly List<LayoutTransformControl> _hosts = new();

    public AvaloniaUiScaleService(ISecureSettingsService settings)
    {
        _settings = settings;
        // A missing or unreadable value starts at 100 %.
        Scale = double.TryParse(settings.Get(SettingKey), NumberStyles.Float, CultureInfo.InvariantCulture, out var saved) && saved > 0
            ? saved
            : 1.0;
    }

    public double Scale { get; private set; }

    /// <summary>倍率を保存し、開いているウィンドウへすぐ反映する。</summary>
    public void SetScale(double scale)
    {
        Scale = scale;
        _settings.Set(SettingKey, scale.ToString(CultureInfo.InvariantCulture));
        foreach (var host in _hosts)
            host.LayoutTransform = new ScaleTransform(scale, scale);
    }

    /// <summary>ウィンドウの中身に現在の倍率をかける。</summary>
    public void ApplyTo(Window window)
    {
        if (window.Content is not LayoutTransformControl host)
        {
            var content = window.Content as Control;
            window.Content = null;
            host = new LayoutTransformControl { Child = content };
            window.Content = host;
        }

        host.LayoutTransform = new ScaleTransform(Scale, Scale);
        _hosts.Add(host);
        window.Closed += (_, _) => _hosts.Remove(host);
    }
}
