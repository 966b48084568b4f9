/*
 * Editable tag with a name and category; CategoryHeader is looked up from TagCategoryPalette on
 * each read and re-notified whenever Category changes.
 */
using AI_CRM.Core.Domain.Enums;
using AI_CRM.Presentation.Common;
using CommunityToolkit.Mvvm.ComponentModel;

namespace AI_CRM.Presentation.ViewModels.Customers;

public partial class TagVm : ObservableObject
{
    public int Id { get; set; }
    [ObservableProperty] private string _name = "";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CategoryHeader))]
    private TagCategory _category;

    public string CategoryHeader => TagCategoryPalette.HeaderOf(Category);
}
