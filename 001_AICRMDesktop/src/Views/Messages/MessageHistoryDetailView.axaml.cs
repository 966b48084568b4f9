using System.CodeDom.Compiler;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace AI_CRM.Desktop.Views.Messages
{
    /// <summary>UI-9: 送信履歴 詳細画面。XAML は左に本文・右に送信先リストの 2 カラム、
    /// ヘッダ部に戻るボタン（GoBackCommand）を配置する。</summary>
    public class MessageHistoryDetailView : Avalonia.Controls.UserControl
    {
        public MessageHistoryDetailView()
        {
            InitializeComponent();
        }
        [GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.3.18.0")]
        [System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
        public void InitializeComponent(bool loadXaml = true)
        {
            if (loadXaml)
            {
                AvaloniaXamlLoader.Load(this);
            }
        }
    }
}
