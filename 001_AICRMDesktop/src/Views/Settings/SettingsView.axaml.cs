/*
 * Defines the settings screen: its constructor loads the markup-defined layout and attaches the
 * row layouts that the other parts of this class build in code.
 */
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Interactivity;

namespace AI_CRM.Desktop.Views.Settings;

public partial class SettingsView : UserControl
{
    public SettingsView()
    {
        InitializeComponent();
        // 一覧の行はコードで組み立てる（ListRows / RankCleanupTemplates）。
        IdleMobileDeviceList.ItemTemplate = new FuncDataTemplate<object>((_, _) => BuildIdleMobileDeviceItem());
        VaultCandidateList.ItemTemplate = new FuncDataTemplate<object>((_, _) => BuildVaultCandidateItem());
        SegmentList.ItemTemplate = new FuncDataTemplate<object>((_, _) => BuildSegmentItem());
        RankList.ItemTemplate = CreateRankItemTemplate();
        CleanupPreviewList.ItemTemplate = CreateCleanupPreviewTemplate();
    }
}
