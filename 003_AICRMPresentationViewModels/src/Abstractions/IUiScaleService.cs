/*
 * The display scale of the windows (1.0 = 100 %), changed from the settings screen.
 */
namespace AI_CRM.Presentation.Abstractions;

/// <summary>画面の表示倍率。</summary>
public interface IUiScaleService
{
    /// <summary>現在の倍率（1.0 = 100%）。</summary>
    double Scale { get; }

    /// <summary>倍率を変更する。</summary>
    void SetScale(double scale);
}
