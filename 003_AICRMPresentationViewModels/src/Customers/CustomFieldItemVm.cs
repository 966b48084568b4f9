/*
 * Backs one editable custom field row, tying a definition id and field name to the value the user
 * types.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace AI_CRM.Presentation.ViewModels.Customers;

/// <summary>
/// カスタム項目の 1 行分。ObservableObject を継承して個別プロパティを通知する。
/// </summary>
public partial class CustomFieldItemVm : ObservableObject
{
    [ObservableProperty]
    private int _definitionId;

    [ObservableProperty]
    private string _fieldName = string.Empty;

    /// <summary>
    /// New rows report the type text until a caller assigns another.
    /// </summary>
    [ObservableProperty]
    private string _fieldType = "text";

    [ObservableProperty]
    private string _value = string.Empty;
}
