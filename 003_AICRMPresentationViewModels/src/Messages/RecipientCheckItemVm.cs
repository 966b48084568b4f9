/*
 * Holds one recipient row's contact fields, fixed after creation, plus a change-notifying
 * IsChecked flag.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace AI_CRM.Presentation.ViewModels.Messages;

/// <summary>
/// 受信者選択で使う行単位の ViewModel。チェック状態を
/// ObservableObject で保持する。
/// </summary>
public partial class RecipientCheckItemVm : ObservableObject
{
    public int Id { get; init; }
    public string FullName { get; init; } = string.Empty;
    public string LastName { get; init; } = string.Empty;
    public string Company { get; init; } = string.Empty;
    public string PrimaryEmail { get; init; } = string.Empty;

    /// <summary>
    /// Rows start checked, so every recipient is included until unticked.
    /// </summary>
    [ObservableProperty]
    private bool _isChecked = true;
}
