using Avalonia.Animation;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace AI_CRM.Desktop.Views.Settings;

public partial class RankEditDialog : UserControl
{
}
