/*
 * Holds one customer row for the list and raises change notices so bound views refresh derived
 * text such as the full name and region display. An opt-out change calls the injected async
 * handler unless SetOptOutSilently made it, which lets existing data fill the row without saving
 * it back. Two records describe the tag and event filter choices.
 */
using AI_CRM.Core.Domain.Entities;
using AI_CRM.Core.Domain.Enums;
using AI_CRM.Presentation.Services;
using AI_CRM.Presentation.ViewModels;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.ComponentModel;

namespace AI_CRM.Presentation.ViewModels.Customers;

public partial class CustomerListItemVm : ObservableObject
{
    public int Id { get; set; }

    [ObservableProperty] private string _lastName = "";
    [ObservableProperty] private string _firstName = "";

    /// <summary>
    /// FullName has no backing field, so each name setter raises its notice here; without this,
    /// bound views would keep showing the old full name.
    /// </summary>
    partial void OnLastNameChanged(string value) => OnPropertyChanged(nameof(FullName));
    partial void OnFirstNameChanged(string value) => OnPropertyChanged(nameof(FullName));

    /// <summary>
    /// Trim drops the joining space when one part is empty, so an empty last name and "Taro" give
    /// "Taro".
    /// </summary>
    public string FullName => (LastName + " " + FirstName).Trim();

    [ObservableProperty] private string _company = "";
    [ObservableProperty] private string _title = "";
    [ObservableProperty] private string _segmentValue = "";
    [ObservableProperty] private string _rankValue = "";
    [ObservableProperty] private string _region = "";
    [ObservableProperty] private string _prefecture = "";
    [ObservableProperty] private string _city = "";

    /// <summary>
    /// RegionDisplay derives from Region, so it is refreshed here; "A,B" displays as "A、B".
    /// </summary>
    partial void OnRegionChanged(string value) => OnPropertyChanged(nameof(RegionDisplay));

    /// <summary>複数選択時は「、」で連結表示。</summary>
    public string RegionDisplay => Region is { Length: > 0 } r ? r.Replace(",", "、") : "";

    public string PrimaryEmail { get; set; } = "";
    public string PrimaryPhone { get; set; } = "";
    [ObservableProperty] private string _tags = "";
    [ObservableProperty] private string _industryTags = "";

    [ObservableProperty] private bool _isSelected;

    [ObservableProperty] private bool _isOptedOut;
    private bool _suppressOptOutCallback;

    /// <summary>保存 callback を発火させずにセットする（ループ防止）。</summary>
    public void SetOptOutSilently(bool value)
    {
        // The finally block clears the flag even if the set throws, so later changes still reach
        // the handler.
        _suppressOptOutCallback = true;
        try { IsOptedOut = value; }
        finally { _suppressOptOutCallback = false; }
    }

    /// <summary>
    /// The toolkit calls this only when the value differs; the returned task is not awaited.
    /// </summary>
    partial void OnIsOptedOutChanged(bool value)
    {
        if (_suppressOptOutCallback) return;
        OptOutChangedAsync?.Invoke(this, value);
    }

    /// <summary>Opt-out 変更時に呼ばれる処理。VM 側から注入。
    /// SetOptOutSilently 経由の変更では発火しない。</summary>
    public Func<CustomerListItemVm, bool, Task>? OptOutChangedAsync { get; set; }

    public bool HasLine { get; set; }
    public bool HasFacebook { get; set; }
    public DateTime? LastContactedAt { get; set; }
    public DateTime CreatedAt { get; set; }

    /// <summary>
    /// An unset CreatedAt shows as empty; otherwise it is converted to local time first.
    /// </summary>
    public string CreatedAtDisplay => CreatedAt == default ? "" : CreatedAt.ToLocalTime().ToString("yyyy/MM/dd HH:mm");
}

public record TagFilterOption(int? TagId, string DisplayName, IndustryCategory? IndustryCategory = null);
public record EventFilterOption(int? EventId, string DisplayName);
