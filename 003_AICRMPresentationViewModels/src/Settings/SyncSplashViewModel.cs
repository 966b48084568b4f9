/*
 * Holds the bindable state for the splash shown while cloud data loads: a title, a message, and
 * progress as Progress out of Total, starting in indeterminate mode with both counts at zero.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace AI_CRM.Presentation.ViewModels.Settings
{
    public partial class SyncSplashViewModel : ObservableObject
    {
        [ObservableProperty]
        private string _title = "えにし 〜お客様ノート〜";

        [ObservableProperty]
        private string _message = "クラウドからデータを取得しています…";

        [ObservableProperty]
        private bool _isIndeterminate = true;

        [ObservableProperty]
        private int _progress;

        [ObservableProperty]
        private int _total;
    }
}
