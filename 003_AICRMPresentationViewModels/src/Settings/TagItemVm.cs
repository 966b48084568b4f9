/*
 * Represents one tag row in settings: Id, category and optional industry are fixed at creation,
 * while name, usage count and selection are observable so the view updates when they change. Two
 * read-only labels turn the enums into display text.
 */
using AI_CRM.Core.Domain.Entities;
using AI_CRM.Core.Domain.Enums;
using AI_CRM.Core.Services;
using CommunityToolkit.Mvvm.ComponentModel;

namespace AI_CRM.Presentation.ViewModels.Settings
{
    public partial class TagItemVm : ObservableObject
    {
        public int Id
        {
            get;
            init;
        }

        [ObservableProperty]
        private string _name = string.Empty;

        [ObservableProperty]
        private int _usageCount;

        public TagCategory Category
        {
            get;
            init;
        }

        public IndustryCategory? IndustryCategory
        {
            get;
            init;
        }

        [ObservableProperty]
        private bool _isSelected;

        /// <summary>
        /// Empty when no industry is set; otherwise the text comes from IndustryCategoryHelper.
        /// </summary>
        public string IndustryCategoryLabel => IndustryCategory.HasValue
            ? IndustryCategoryHelper.GetLabel(IndustryCategory.Value)
            : string.Empty;

        /// <summary>
        /// Needs no change notification because Category is init-only; any category other than the
        /// three listed falls back to the general label.
        /// </summary>
        public string CategoryLabel => Category switch
        {
            TagCategory.Industry => "業種",
            TagCategory.Needs => "つながりたい人",
            TagCategory.Hobby => "趣味",
            _ => "一般"
        };
    }
}
