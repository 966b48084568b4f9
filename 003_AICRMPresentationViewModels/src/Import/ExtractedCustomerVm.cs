/*
 * Holds one extracted contact's editable fields as observable properties, so bound views refresh
 * as they change. NeedsText and HobbiesText are derived from their lists and are re-announced
 * whenever a list is replaced. The cropped preview is built once, on the first read of
 * PreviewImagePath, through the optional image store.
 */
using System.Collections.Generic;
using CommunityToolkit.Mvvm.ComponentModel;
using AI_CRM.Core.Domain.Results;
using AI_CRM.Core.Interfaces;

namespace AI_CRM.Presentation.ViewModels.Import;

public partial class ExtractedCustomerVm : ObservableObject
{
    /// <summary>
    /// Null when the parameterless constructor is used; PreviewImagePath then always returns null.
    /// </summary>
    private readonly IBusinessCardImageStore? _imageStore;
    private string? _previewImagePath;
    /// <summary>
    /// Set before the crop call, so the store is asked at most once, even if it returns null.
    /// </summary>
    private bool _previewGenerated;

    public ExtractedCustomerVm() { }

    public ExtractedCustomerVm(IBusinessCardImageStore imageStore)
    {
        _imageStore = imageStore;
    }

    public string SourceFilePath { get; set; } = null!;
    public bool IsImported { get; set; }

    /// <summary>
    /// Starts true, so every extracted contact is selected by default until the user clears it.
    /// </summary>
    [ObservableProperty] private bool _isSelected = true;

    // Editable fields
    [ObservableProperty] private string _lastName = "";
    [ObservableProperty] private string _firstName = "";
    [ObservableProperty] private string _lastNameKana = "";
    [ObservableProperty] private string _firstNameKana = "";
    [ObservableProperty] private string _company = "";
    [ObservableProperty] private string _title = "";
    [ObservableProperty] private string _emails = "";
    [ObservableProperty] private string _phones = "";
    [ObservableProperty] private string _address = "";
    [ObservableProperty] private string _prefecture = "";
    [ObservableProperty] private string _city = "";
    [ObservableProperty] private string _webUrl = "";
    [ObservableProperty] private string _snsLine = "";
    [ObservableProperty] private string _snsFacebook = "";
    [ObservableProperty] private string _snsInstagram = "";
    [ObservableProperty] private string _snsYouTube = "";
    [ObservableProperty] private string _snsTwitter = "";
    [ObservableProperty] private string _snsLinkedIn = "";
    [ObservableProperty] private string _industryTag = "";
    [ObservableProperty] private string _industryCategoryLabel = "";
    [ObservableProperty] private string _region = "";
    [ObservableProperty] private string _assignedTo = "";
    [ObservableProperty] private List<string> _needs = [];
    [ObservableProperty] private List<string> _hobbies = [];

    /// <summary>
    /// An empty list gives an empty string; for example, a list holding "golf" and "tennis" gives
    /// "golf、tennis".
    /// </summary>
    public string HobbiesText => string.Join("、", Hobbies);
    public string NeedsText => string.Join("、", Needs);

    /// <summary>
    /// Only assigning a new list raises this; adding to the existing list in place leaves NeedsText
    /// and HobbiesText un-notified.
    /// </summary>
    partial void OnNeedsChanged(List<string> value) => OnPropertyChanged(nameof(NeedsText));
    partial void OnHobbiesChanged(List<string> value) => OnPropertyChanged(nameof(HobbiesText));

    // Additional SNS accounts (multi-account per platform + others)
    public List<SnsAccountCandidate> AdditionalSns { get; set; } = [];
    public List<string> SnsOthers { get; set; } = [];

    // Bounding box (for cropped preview rendering)
    public BoundingBox Box { get; set; }
    public string? BackImagePath { get; set; }

    // Lazy-generate cropped preview on first access
    public string? PreviewImagePath
    {
        get
        {
            if (!_previewGenerated)
            {
                _previewGenerated = true;
                // Crops the area given by Box from the source file; Box and SourceFilePath must be
                // set before the first read, because later changes are not picked up.
                _previewImagePath = _imageStore?.CreateCroppedPreview(SourceFilePath ?? "", Box, 240);
            }
            return _previewImagePath;
        }
    }
}
