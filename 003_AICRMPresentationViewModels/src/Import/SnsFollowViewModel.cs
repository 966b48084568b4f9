/*
 * Holds social-media accounts offered for following, each ticked by default. The caller supplies
 * the items up front, the view toggles IsSelected, and SelectedItems builds a fresh list of the
 * ticked ones on every read.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using AI_CRM.Core.Domain.Entities;
using AI_CRM.Core.Domain.Enums;

namespace AI_CRM.Presentation.ViewModels.Import;

public partial class SnsFollowItemVm : ObservableObject
{
    public SnsKind Kind { get; init; }
    /// <summary>
    /// Display name for the account kind; any kind not listed here falls back to the enum member's
    /// own name.
    /// </summary>
    public string KindLabel => Kind switch
    {
        SnsKind.Line      => "LINE",
        SnsKind.Twitter   => "X (Twitter)",
        SnsKind.YouTube   => "YouTube",
        SnsKind.Facebook  => "Facebook",
        SnsKind.Instagram => "Instagram",
        SnsKind.LinkedIn  => "LinkedIn",
        _                 => Kind.ToString()
    };
    public string CustomerName { get; init; } = "";
    public string HandleOrUrl  { get; init; } = "";
    [ObservableProperty]
    private bool _isSelected = true;
}

public class SnsFollowViewModel
{
    public ObservableCollection<SnsFollowItemVm> Items { get; }

    public SnsFollowViewModel(IEnumerable<SnsFollowItemVm> items)
    {
        Items = new ObservableCollection<SnsFollowItemVm>(items);
    }

    public IReadOnlyList<SnsFollowItemVm> SelectedItems =>
        Items.Where(i => i.IsSelected).ToList();
}
