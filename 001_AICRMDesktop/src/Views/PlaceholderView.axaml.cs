/*
 * Placeholder screen; the name constructor chains to the default one, so ViewModelNameText exists
 * before the model's name is written.
 */
using Avalonia.Controls;

namespace AI_CRM.Desktop.Views;

public partial class PlaceholderView : UserControl
{
    public PlaceholderView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// 未移植ViewModelの型名を表示するプレースホルダー。
    /// </summary>
    public PlaceholderView(string viewModelName) : this()
    {
        ViewModelNameText.Text = viewModelName;
    }
}
