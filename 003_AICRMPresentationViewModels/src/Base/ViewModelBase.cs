/*
 * Gives every view model a shared IsBusy flag. SetProperty raises change notification only when
 * the value actually changes.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace AI_CRM.Presentation.ViewModels.Base;

/// <summary>
/// ViewModelの基底クラス。IsBusyプロパティ等、共通の状態を提供する。
/// </summary>
public abstract class ViewModelBase : ObservableObject
{
    private bool _isBusy;

    /// <summary>
    /// 処理中フラグ。データ取得やDB操作中にtrueになる。
    /// </summary>
    public bool IsBusy
    {
        get => _isBusy;
        set => SetProperty(ref _isBusy, value);
    }
}
