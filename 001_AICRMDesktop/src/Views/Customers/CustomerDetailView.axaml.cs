/*
 * Routes clicks and selections from per-row controls on the customer screen to commands on the
 * view model held in DataContext. Each handler finds its row item by reading the sending control's
 * DataContext. It then either passes that item as the command parameter, or stores it as the
 * selected SNS account and runs the command with null. The SNS kind combo writes the chosen kind
 * straight onto its row item.
 */
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Interactivity;
using Markdown.Avalonia.Utils;
using AI_CRM.Core.Domain.Enums;
using AI_CRM.Desktop.Services;
using AI_CRM.Presentation.ViewModels.Customers;
using AI_CRM.Presentation.ViewModels.Events;

namespace AI_CRM.Desktop.Views.Customers;

public partial class CustomerDetailView : UserControl
{
public CustomerDetailView()
{
InitializeComponent();
// Set after InitializeComponent, because the named viewer field is only assigned once the markup
// has loaded.
this.MeetingMarkdownViewer.Plugins.PathResolver = new MarkdownStorePathResolver();
// Row templates built in code (RowTemplates / BusinessCards); each template column is the last of
// its grid, the SNS kind column the first.
this.CompanyList.ItemTemplate = CreateNameTemplate();
this.AvailableEventCombo.ItemTemplate = CreateNameTemplate();
((DataGridTemplateColumn)this.PhoneNumberGrid.Columns[2]).CellTemplate = CreatePhoneNumberDeleteTemplate();
((DataGridTemplateColumn)this.EmailAddressGrid.Columns[3]).CellTemplate = CreateEmailAddressDeleteTemplate();
((DataGridTemplateColumn)this.SnsAccountGrid.Columns[0]).CellTemplate = CreateSnsKindTemplate();
((DataGridTemplateColumn)this.SnsAccountGrid.Columns[2]).CellTemplate = CreateSnsActionsTemplate();
((DataGridTemplateColumn)this.EventGrid.Columns[3]).CellTemplate = CreateEventDeleteTemplate();
this.CustomFieldList.ItemTemplate = CreateCustomFieldTemplate();
this.BusinessCardList.ItemTemplate = new FuncDataTemplate<object>((_, _) => BuildBusinessCardItem());
this.BusinessCardPreviewList.ItemTemplate = new FuncDataTemplate<object>((_, _) => BuildBusinessCardPreview());
}

/// <summary>
/// This is null when DataContext is unset or of another type, and the handlers then do nothing.
/// </summary>
private CustomerDetailViewModel? Vm => this.DataContext as CustomerDetailViewModel;

private void RemovePhoneNumber_Click(object? sender, RoutedEventArgs e)
{
if (sender is not Control { DataContext: PhoneNumberVm item })
{
return;
}

this.Vm?.RemovePhoneNumberCommand.Execute(item);
}

private void RemoveEmailAddress_Click(object? sender, RoutedEventArgs e)
{
if (sender is not Control { DataContext: EmailAddressVm item })
{
return;
}

this.Vm?.RemoveEmailAddressCommand.Execute(item);
}

private void OpenSns_Click(object? sender, RoutedEventArgs e)
{
if (this.Vm is null)
{
return;
}

if (sender is not Control { DataContext: SnsAccountVm item })
{
return;
}

// OpenSnsCommand takes no parameter and acts on the selection, so the selection must be set first.
this.Vm.SelectedSnsAccount = item;
this.Vm.OpenSnsCommand.Execute(null);
}

private void RemoveSnsAccount_Click(object? sender, RoutedEventArgs e)
{
if (this.Vm is null)
{
return;
}

if (sender is not Control { DataContext: SnsAccountVm item })
{
return;
}

this.Vm.SelectedSnsAccount = item;
this.Vm.RemoveSnsAccountCommand.Execute(null);
}

private void SnsKindCombo_SelectionChanged(object? sender, SelectionChangedEventArgs e)
{
if (sender is not ComboBox combo)
{
return;
}

if (combo.DataContext is not SnsAccountVm item)
{
return;
}

// SelectionChanged also fires when bindings set the value as rows load, so changes made while the
// combo is closed and unfocused are ignored.
if (!combo.IsDropDownOpen && !combo.IsFocused && !combo.IsKeyboardFocusWithin)
{
return;
}

// Kind is written only when it differs, so reselecting the current kind changes nothing.
if (combo.SelectedItem is SnsKind kind && kind != item.Kind)
{
item.Kind = kind;
}
}

private void RemoveEvent_Click(object? sender, RoutedEventArgs e)
{
if (sender is not Control { DataContext: EventVm item })
{
return;
}

this.Vm?.RemoveEventCommand.Execute(item);
}

private void OpenBusinessCard_Click(object? sender, RoutedEventArgs e)
{
if (sender is not Control { DataContext: BusinessCardVm card })
{
return;
}

this.Vm?.OpenBusinessCardCommand.Execute(card);
}

private void DeleteBusinessCard_Click(object? sender, RoutedEventArgs e)
{
if (sender is not Control { DataContext: BusinessCardVm card })
{
return;
}

this.Vm?.DeleteBusinessCardCommand.Execute(card);
}
}
