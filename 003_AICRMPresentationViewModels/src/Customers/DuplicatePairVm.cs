/*
 * Holds one candidate pair of possibly duplicate customers, with each side's id, name, company and
 * creation time, a selection flag, and one KeepLeft toggle from which the kept id and merged-away
 * id are both derived.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace AI_CRM.Presentation.ViewModels.Customers;

/// <summary>名寄せ候補ペア（顧客同士）。</summary>
public partial class DuplicatePairVm : ObservableObject
{
    [ObservableProperty] private bool _isSelected;

    public int LeftId { get; set; }
    public string LeftName { get; set; } = "";
    public string LeftCompany { get; set; } = "";
    public DateTime LeftCreatedAt { get; set; }

    public int RightId { get; set; }
    public string RightName { get; set; } = "";
    public string RightCompany { get; set; } = "";
    public DateTime RightCreatedAt { get; set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(KeepRight))]
    private bool _keepLeft;

    /// <summary>右行が残る側（トグルの On 表示用、= NOT KeepLeft）。</summary>
    public bool KeepRight => !KeepLeft;

    /// <summary>
    /// With LeftId 3, RightId 8 and KeepLeft true, KeepId is 3 and MergeAwayId is 8.
    /// </summary>
    public int KeepId => KeepLeft ? LeftId : RightId;
    public int MergeAwayId => KeepLeft ? RightId : LeftId;

    public string LeftCreatedLabel => LeftCreatedAt.ToLocalTime().ToString("yyyy/MM/dd 登録");
    public string RightCreatedLabel => RightCreatedAt.ToLocalTime().ToString("yyyy/MM/dd 登録");
    /// <summary>
    /// Equal creation times count as left older.
    /// </summary>
    public bool IsLeftOlder => LeftCreatedAt <= RightCreatedAt;
}
