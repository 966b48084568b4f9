/*
 * Groups tags under one header and chip colour for the filter panel; header and colour are fixed,
 * and the tags are copied once into a new collection.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;

namespace AI_CRM.Presentation.ViewModels.Customers;

/// <summary>Customer_List：タグフィルターパネルのグルーピング区分描画用。</summary>
public class TagGroupVm : ObservableObject
{
    public string Header { get; }
    public string ChipColorHex { get; }
    public ObservableCollection<TagVm> Tags { get; }

    public TagGroupVm(string header, string chipColorHex, IEnumerable<TagVm> tags)
    {
        Header = header;
        ChipColorHex = chipColorHex;
        Tags = new ObservableCollection<TagVm>(tags);
    }
}
