/*
 * Editable staffing profile for one engineer, each field raising change notifications; new
 * instances start at Both employment and NotStarted availability.
 */
using AI_CRM.Core.Domain.Enums;
using CommunityToolkit.Mvvm.ComponentModel;

namespace AI_CRM.Presentation.ViewModels.Customers;

public partial class SesProfileVm : ObservableObject
{
    public int Id { get; set; }
    [ObservableProperty] private SesRole _sesRole;
    [ObservableProperty] private EmploymentType _employmentType = EmploymentType.Both;
    /// <summary>
    /// Experience, start date and rate are nullable, so null means unset rather than zero.
    /// </summary>
    [ObservableProperty] private int? _yearsOfExperience;
    [ObservableProperty] private AvailabilityStatus _availabilityStatus = AvailabilityStatus.NotStarted;
    [ObservableProperty] private DateTime? _availableFrom;
    [ObservableProperty] private string _workLocation = "";
    [ObservableProperty] private string _nearestStation = "";
    [ObservableProperty] private decimal? _monthlyRate;
    [ObservableProperty] private bool _isOptedOut;
}
