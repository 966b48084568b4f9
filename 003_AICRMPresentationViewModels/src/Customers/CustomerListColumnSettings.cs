/*
 * Stores which customer-list columns are visible as a JSON object of fifteen booleans under one
 * settings key, and restores it on construction. Each column flag is a generated observable
 * property whose change hook calls Save, so any toggle rewrites the whole JSON. Load runs from the
 * constructor with _isLoading set, which keeps its assignments from triggering Save. When nothing
 * is stored or the text is not valid JSON, the field initializers stay in effect.
 */
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using AI_CRM.Core.Interfaces;

namespace AI_CRM.Presentation.ViewModels.Customers;

/// <summary>
/// 顧客リスト表示列の Show/Hide 設定を ISecureSettingsService に永続化する。
/// アプリ再起動後も同じ列構成を保つ。
/// </summary>
public partial class CustomerListColumnSettings : ObservableObject
{
    private readonly ISecureSettingsService _settings;
    /// <summary>
    /// Storage key for the JSON; changing it means layouts saved earlier are no longer found and
    /// the defaults apply.
    /// </summary>
    private const string Key = "customer_list_columns";
    /// <summary>
    /// True only while Load copies stored values into the properties; Save returns at once during
    /// that time.
    /// </summary>
    private bool _isLoading;

    /// <summary>
    /// These initial values are the defaults when nothing is stored; ColumnSettingsDto repeats them
    /// so stored JSON missing a property yields the same value.
    /// </summary>
    [ObservableProperty] private bool _showFullName = true;
    [ObservableProperty] private bool _showLastName;
    [ObservableProperty] private bool _showFirstName;
    [ObservableProperty] private bool _showCompany = true;
    [ObservableProperty] private bool _showTitle = true;
    [ObservableProperty] private bool _showSegment = true;
    [ObservableProperty] private bool _showRegion;
    [ObservableProperty] private bool _showPrefecture;
    [ObservableProperty] private bool _showCity = true;
    [ObservableProperty] private bool _showRank = true;
    [ObservableProperty] private bool _showPhone = true;
    [ObservableProperty] private bool _showEmail = true;
    [ObservableProperty] private bool _showLastContactedAt = true;
    [ObservableProperty] private bool _showCreatedAt = true;
    [ObservableProperty] private bool _showTags;

    public CustomerListColumnSettings(ISecureSettingsService settings)
    {
        _settings = settings;
        Load();
    }

    private void Load()
    {
        var json = _settings.Get(Key);
        // Null or empty means nothing was saved yet, so the initializer defaults stay.
        if (string.IsNullOrEmpty(json)) return;
        try
        {
            var dto = JsonSerializer.Deserialize<ColumnSettingsDto>(json);
            // The JSON literal null deserializes to null, which also leaves the defaults
            // untouched.
            if (dto is null) return;
            // Each assignment below that changes a value fires its Changed hook and thus Save;
            // with the flag set those calls return, instead of writing up to fifteen times with a
            // half-loaded mix of values.
            _isLoading = true;
            ShowFullName = dto.ShowFullName;
            ShowLastName = dto.ShowLastName;
            ShowFirstName = dto.ShowFirstName;
            ShowCompany = dto.ShowCompany;
            ShowTitle = dto.ShowTitle;
            ShowSegment = dto.ShowSegment;
            ShowRegion = dto.ShowRegion;
            ShowPrefecture = dto.ShowPrefecture;
            ShowCity = dto.ShowCity;
            ShowRank = dto.ShowRank;
            ShowPhone = dto.ShowPhone;
            ShowEmail = dto.ShowEmail;
            ShowLastContactedAt = dto.ShowLastContactedAt;
            ShowCreatedAt = dto.ShowCreatedAt;
            ShowTags = dto.ShowTags;
            _isLoading = false;
        }
        catch (JsonException)
        {
            // Deserialize throws before the flag is set, so this only keeps Save working; defaults
            // remain and the bad text stays stored until the next toggle overwrites it.
            _isLoading = false;
        }
    }

    private void Save()
    {
        if (_isLoading) return;
        // Every flag is written, not just the changed one, so the stored JSON always holds the
        // full current layout.
        var dto = new ColumnSettingsDto
        {
            ShowFullName = ShowFullName,
            ShowLastName = ShowLastName,
            ShowFirstName = ShowFirstName,
            ShowCompany = ShowCompany,
            ShowTitle = ShowTitle,
            ShowSegment = ShowSegment,
            ShowRegion = ShowRegion,
            ShowPrefecture = ShowPrefecture,
            ShowCity = ShowCity,
            ShowRank = ShowRank,
            ShowPhone = ShowPhone,
            ShowEmail = ShowEmail,
            ShowLastContactedAt = ShowLastContactedAt,
            ShowCreatedAt = ShowCreatedAt,
            ShowTags = ShowTags,
        };
        _settings.Set(Key, JsonSerializer.Serialize(dto));
    }

    // 各列の表示設定が変わるたびに Save() で永続化する。
    partial void OnShowFullNameChanged(bool value) => Save();
    partial void OnShowLastNameChanged(bool value) => Save();
    partial void OnShowFirstNameChanged(bool value) => Save();
    partial void OnShowCompanyChanged(bool value) => Save();
    partial void OnShowTitleChanged(bool value) => Save();
    partial void OnShowSegmentChanged(bool value) => Save();
    partial void OnShowRegionChanged(bool value) => Save();
    partial void OnShowPrefectureChanged(bool value) => Save();
    partial void OnShowCityChanged(bool value) => Save();
    partial void OnShowRankChanged(bool value) => Save();
    partial void OnShowPhoneChanged(bool value) => Save();
    partial void OnShowEmailChanged(bool value) => Save();
    partial void OnShowLastContactedAtChanged(bool value) => Save();
    partial void OnShowCreatedAtChanged(bool value) => Save();
    partial void OnShowTagsChanged(bool value) => Save();

    /// <summary>
    /// シリアライズ専用。JSON プロパティ名は ObservableProperty の
    /// プロパティ名と同じ (例えば <c>ShowFullName</c> は <c>ShowFullName</c>)。
    /// </summary>
    private sealed class ColumnSettingsDto
    {
        public bool ShowFullName { get; set; } = true;
        public bool ShowLastName { get; set; }
        public bool ShowFirstName { get; set; }
        public bool ShowCompany { get; set; } = true;
        public bool ShowTitle { get; set; } = true;
        public bool ShowSegment { get; set; } = true;
        public bool ShowRegion { get; set; }
        public bool ShowPrefecture { get; set; }
        public bool ShowCity { get; set; } = true;
        public bool ShowRank { get; set; } = true;
        public bool ShowPhone { get; set; } = true;
        public bool ShowEmail { get; set; } = true;
        public bool ShowLastContactedAt { get; set; } = true;
        public bool ShowCreatedAt { get; set; } = true;
        public bool ShowTags { get; set; }
    }
}
