/*
 * Turns screen models into controls for Avalonia's data templating. Match claims any
 * ViewModelBase, then Build looks up the model's exact runtime type in a static table of view
 * factories and returns a fresh view, falling back to a placeholder showing the type name.
 */
using System;
using System.Collections.Generic;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using AI_CRM.Desktop.Views;
using AI_CRM.Desktop.Views.Companies;
using AI_CRM.Desktop.Views.Customers;
using AI_CRM.Desktop.Views.Events;
using AI_CRM.Desktop.Views.Import;
using AI_CRM.Desktop.Views.Messages;
using AI_CRM.Desktop.Views.Meetings;
using AI_CRM.Desktop.Views.Settings;
using AI_CRM.Desktop.Views.Spike;
using AI_CRM.Desktop.ViewModels.Spike;
using AI_CRM.Presentation.ViewModels.Base;
using AI_CRM.Presentation.ViewModels.Companies;
using AI_CRM.Presentation.ViewModels.Customers;
using AI_CRM.Presentation.ViewModels.Events;
using AI_CRM.Presentation.ViewModels.Import;
using AI_CRM.Presentation.ViewModels.Messages;
using AI_CRM.Presentation.ViewModels.Meetings;
using AI_CRM.Presentation.ViewModels.Settings;

namespace AI_CRM.Desktop;

/// <summary>
/// ViewModelの型から対応するViewを解決するDataTemplate。
/// 未移植の画面に対してはPlaceholderViewを返す。
/// </summary>
public class ViewLocator : IDataTemplate
{
    /// <summary>
    /// Keys are exact types, so a subclass of a listed model has no entry and gets the placeholder;
    /// each factory calls new, so no view instance is ever shared between two models.
    /// </summary>
    private static readonly Dictionary<Type, Func<Control>> Factories = new()
    {
        [typeof(CustomerListViewModel)] = () => new CustomerListView(),
        [typeof(CustomerDetailViewModel)] = () => new CustomerDetailView(),
        [typeof(CompanyListViewModel)] = () => new CompanyListView(),
        [typeof(CompanyEditorViewModel)] = () => new CompanyEditorView(),
        [typeof(EventListViewModel)] = () => new EventListView(),
        [typeof(EventDetailViewModel)] = () => new EventDetailView(),
        [typeof(MeetingRecordListViewModel)] = () => new MeetingRecordListView(),
        [typeof(MeetingRecordDetailViewModel)] = () => new MeetingRecordDetailView(),
        [typeof(MessageTemplateListViewModel)] = () => new MessageTemplateListView(),
        [typeof(MessageTemplateEditorViewModel)] = () => new MessageTemplateEditorView(),
        [typeof(IndividualEmailSendViewModel)] = () => new IndividualEmailSendView(),
        [typeof(MessageHistoryViewModel)] = () => new MessageHistoryView(),
        [typeof(MessageHistoryDetailViewModel)] = () => new MessageHistoryDetailView(),
        [typeof(ImportWizardViewModel)] = () => new ImportWizardView(),
        [typeof(SettingsViewModel)] = () => new SettingsView(),
        [typeof(DataGridSpikeViewModel)] = () => new DataGridSpikeView(),
        [typeof(MarkdownSpikeViewModel)] = () => new MarkdownSpikeView(),
    };

    public Control Build(object? data)
    {
        // Null data gets an empty text block rather than a placeholder, since there is no type
        // name to show.
        if (data is null)
            return new Avalonia.Controls.TextBlock { Text = string.Empty };

        // For example, a SettingsViewModel gets a new SettingsView, while an unlisted
        // ViewModelBase subclass named FooViewModel gets a PlaceholderView labelled
        // "FooViewModel", the short name without its namespace.
        return Factories.TryGetValue(data.GetType(), out var factory)
            ? factory()
            : new PlaceholderView(data.GetType().Name);
    }

    /// <summary>
    /// Only ViewModelBase instances are claimed, so other data is left to other templates; every
    /// claimed model gets some control, listed or not.
    /// </summary>
    public bool Match(object? data) => data is ViewModelBase;
}
