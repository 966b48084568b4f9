/*
 * Registers navigation, the startup sequence, shared customer-list state and every screen view
 * model with one service collection. Services that must keep a single state for the life of the
 * container are registered as singletons. Screen view models are transient, so each resolve gives
 * a fresh instance that carries no state from an earlier visit.
 */
using AI_CRM.Presentation.Abstractions;
using AI_CRM.Presentation.Services;
using AI_CRM.Presentation.ViewModels;
using AI_CRM.Presentation.ViewModels.Auth;
using AI_CRM.Presentation.ViewModels.Companies;
using AI_CRM.Presentation.ViewModels.Customers;
using AI_CRM.Presentation.ViewModels.Events;
using AI_CRM.Presentation.ViewModels.Import;
using AI_CRM.Presentation.ViewModels.Meetings;
using AI_CRM.Presentation.ViewModels.Settings;
using AI_CRM.Presentation.ViewModels.Messages;
using Microsoft.Extensions.DependencyInjection;

namespace AI_CRM.Presentation;

public static class AiCrmPresentationServiceCollectionExtensions
{
    /// <summary>
    /// Call this before the service provider is built, because a provider that already exists does
    /// not see registrations added later.
    /// </summary>
    public static IServiceCollection AddAiCrmViewModels(this IServiceCollection services)
    {
        services.AddSingleton<INavigationService, NavigationService>();
        services.AddSingleton<AppStartupSequence>();
        // As singletons, the filter state and column settings are one shared instance per
        // container, so any transient view model that takes them sees the values left by earlier
        // instances.
        services.AddSingleton<CustomerListFilterState>();
        services.AddSingleton<CustomerListColumnSettings>();
        services.AddSingleton<MainViewModel>();
        services.AddTransient<CustomerListViewModel>();
        services.AddTransient<CustomerDetailViewModel>();
        services.AddTransient<CompanyListViewModel>();
        services.AddTransient<CompanyEditorViewModel>();
        services.AddTransient<DuplicateMergeViewModel>();
        services.AddTransient<EventListViewModel>();
        services.AddTransient<EventDetailViewModel>();
        services.AddTransient<ImportWizardViewModel>();
        services.AddTransient<MessageTemplateListViewModel>();
        services.AddTransient<MessageTemplateEditorViewModel>();
        services.AddTransient<IndividualEmailSendViewModel>();
        services.AddTransient<MessageHistoryViewModel>();
        services.AddTransient<MessageHistoryDetailViewModel>();
        services.AddTransient<MeetingRecordListViewModel>();
        services.AddTransient<MeetingRecordDetailViewModel>();
        services.AddTransient<SettingsViewModel>();
        services.AddTransient<TeamUsersViewModel>();
        services.AddTransient<AuditLogViewModel>();
        services.AddTransient<TagManagementViewModel>();
        services.AddTransient<SnsOtherCleanupViewModel>();
        services.AddTransient<LoginViewModel>();
        services.AddTransient<LicenseActivationViewModel>();
        services.AddTransient<SyncSplashViewModel>();
        // Returning the same collection lets callers chain further registrations.
        return services;
    }
}
