/*
 * Represents one customer choice with fixed fields and a computed Display label.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace AI_CRM.Presentation.ViewModels.Meetings;

/// <summary>取引先選択の候補行。</summary>
public class MeetingCustomerPickItem : ObservableObject
{
    public int Id { get; init; }
    public string Name { get; init; } = string.Empty;
    /// <summary>
    /// A Company that is empty or only whitespace counts as missing, so Display shows Name alone.
    /// </summary>
    public string Company { get; init; } = string.Empty;

    /// <summary>社名がない先は名前のみ、ある先は「名前（社名）」で表示する。</summary>
    public string Display => string.IsNullOrWhiteSpace(Company) ? Name : $"{Name}（{Company}）";
}
