using System.CodeDom.Compiler;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace AI_CRM.Desktop.Views.Messages
{
    /// <summary>送信履歴 詳細画面。XAML は左に本文・右に送信先リストの 2 カラム、
    /// ヘッダ部に戻るボタン（GoBackCommand）を配置する。</summary>
    public partial class MessageHistoryDetailView : Avalonia.Controls.UserControl
    {
        public MessageHistoryDetailView()
        {
            InitializeComponent();
        }
    }
}
