/*
 * Lists message templates, optionally narrowed to one template type, and drives the editor for
 * creating, editing and copying. Each editor action resolves a fresh
 * MessageTemplateEditorViewModel from the service provider and prepares it first: blank, loaded by
 * id, or seeded from a fetched template. Only then is it handed to the navigation service.
 * Deleting calls the service first and then removes the matching row locally, without reloading
 * the list.
 */
using System.Collections.ObjectModel;
using AI_CRM.Core.Domain.Enums;
using AI_CRM.Core.Interfaces;
using AI_CRM.Presentation.Abstractions;
using AI_CRM.Presentation.ViewModels.Base;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;

namespace AI_CRM.Presentation.ViewModels.Messages;

public partial class MessageTemplateListViewModel : ViewModelBase
{
    private readonly IMessageTemplateService _messageTemplateService;
    private readonly IServiceProvider _serviceProvider;
    private readonly INavigationService _navigationService;

    [ObservableProperty]
    private ObservableCollection<MessageTemplateItemVm> _templates = new();

    [ObservableProperty]
    private MessageTemplateItemVm? _selectedTemplate;

    [ObservableProperty]
    private TemplateType? _filterType;

    public MessageTemplateListViewModel(
        IMessageTemplateService messageTemplateService,
        IServiceProvider serviceProvider,
        INavigationService navigationService)
    {
        _messageTemplateService = messageTemplateService;
        _serviceProvider = serviceProvider;
        _navigationService = navigationService;
    }

    [RelayCommand]
    private async Task LoadTemplates()
    {
        // The finally block resets IsBusy even if the service call throws.
        IsBusy = true;
        try
        {
            // A null FilterType fetches every template; a value fetches only templates of that
            // type.
            var list = FilterType.HasValue
                ? await _messageTemplateService.GetTemplatesByTypeAsync(FilterType.Value)
                : await _messageTemplateService.GetAllTemplatesAsync();

            // The collection is replaced rather than cleared, so bindings see one Templates
            // change; SelectedTemplate is not reset here.
            Templates = new ObservableCollection<MessageTemplateItemVm>(
                list.Select(MessageTemplateItemVm.FromEntity));
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private void CreateTemplate()
    {
        var vm = (MessageTemplateEditorViewModel)_serviceProvider.GetService(
            typeof(MessageTemplateEditorViewModel))!;
        vm.InitForCreate();
        _navigationService.NavigateTo(vm);
    }

    [RelayCommand]
    private async Task EditTemplate(MessageTemplateItemVm? item)
    {
        if (item is null) return;

        var editorVm = (MessageTemplateEditorViewModel)_serviceProvider.GetService(
            typeof(MessageTemplateEditorViewModel))!;
        // The editor is awaited until loaded before navigation, so the page opens with the
        // template's data.
        await editorVm.LoadAsync(item.Id);
        _navigationService.NavigateTo(editorVm);
    }

    [RelayCommand]
    private async Task CopyTemplate(MessageTemplateItemVm? item)
    {
        if (item is null) return;

        var original = await _messageTemplateService.GetTemplateByIdAsync(item.Id);
        // If the id no longer resolves to a template, the command does nothing and stays on the
        // list.
        if (original is null) return;

        var editorVm = (MessageTemplateEditorViewModel)_serviceProvider.GetService(
            typeof(MessageTemplateEditorViewModel))!;
        editorVm.InitForCopy(original);
        _navigationService.NavigateTo(editorVm);
    }

    [RelayCommand]
    private async Task DeleteTemplate(MessageTemplateItemVm? item)
    {
        if (item is null) return;

        await _messageTemplateService.DeleteTemplateAsync(item.Id);
        // Matching by Id rather than by reference still removes the row when item is a different
        // instance with the same Id.
        var existing = Templates.FirstOrDefault(t => t.Id == item.Id);
        if (existing is not null)
            Templates.Remove(existing);
    }
}
