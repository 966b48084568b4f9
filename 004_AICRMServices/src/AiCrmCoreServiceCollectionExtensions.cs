/*
 * Registers the application's core in the DI container: the SQLite-backed AppDbContext with its
 * audit interceptor, the repositories, and the business, HTTP-backed, file and sync services.
 * Lifetimes matter here. The context, the repositories and most use-case services are scoped, so
 * they must be resolved from a scope; stores, path resolvers and mobile-inbox infrastructure are
 * singletons shared across the app; HTTP clients and CSV importers are transient. The OS-specific
 * services from AddPlatformServices are not registered here and must be added separately before
 * anything that needs them is resolved.
 */
using AI_CRM.Core.Interfaces;
using AI_CRM.Core.Interfaces.MobileInbox;
using AI_CRM.Core.Services;
using AI_CRM.Data;
using AI_CRM.Data.Repositories;
using AI_CRM.Services;
using AI_CRM.Services.MobileInbox;
using AI_CRM.Services.Platform;
using AI_CRM.Services.Workspace;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Http;

namespace AI_CRM.Services;

public static class AiCrmCoreServiceCollectionExtensions
{
    /// <summary>
    /// AI-CRM のコア機能（<see cref="AI_CRM.Data.AppDbContext"/> / Repository / Service）を
    /// DI に一括登録する。
    /// </summary>
    /// <param name="services">登録先の <see cref="IServiceCollection"/></param>
    /// <param name="dbPath">SQLite DB ファイルの絶対パス</param>
    public static IServiceCollection AddAiCrmCore(this IServiceCollection services, string dbPath)
    {
        // dbPath must include a directory part. The folder is created up front because SQLite can
        // create the database file but not its missing parent folders.
        Directory.CreateDirectory(Path.GetDirectoryName(dbPath)!);

        // The interceptor is scoped and fetched through sp from the same scope as the context, so
        // each scope's AppDbContext gets that scope's interceptor instance.
        services.AddScoped<AuditSaveChangesInterceptor>();
        services.AddDbContext<AppDbContext>(
            (sp, options) => options
                .UseSqlite($"Data Source={dbPath};Pooling=False")
                .AddInterceptors(sp.GetRequiredService<AuditSaveChangesInterceptor>()),
            ServiceLifetime.Scoped,
            ServiceLifetime.Scoped);

        // Repository
        services.AddScoped<ICustomerRepository, CustomerRepository>();
        // Repositories are scoped like AppDbContext, which lets them depend on it; a singleton
        // could not.
        services.AddScoped<IPhoneNumberRepository, PhoneNumberRepository>();
        services.AddScoped<IEmailAddressRepository, EmailAddressRepository>();
        services.AddScoped<ITagRepository, TagRepository>();
        services.AddScoped<IBusinessCardRepository, BusinessCardRepository>();
        services.AddScoped<IMeetingRecordRepository, MeetingRecordRepository>();
        services.AddScoped<IEventRepository, EventRepository>();
        services.AddScoped<ISesProfileRepository, SesProfileRepository>();
        services.AddScoped<IMessageTemplateRepository, MessageTemplateRepository>();
        services.AddScoped<IEmailQueueRepository, EmailQueueRepository>();
        services.AddScoped<ICompanyRepository, CompanyRepository>();
        services.AddScoped<IUserAccountRepository, UserAccountRepository>();
        services.AddScoped<IAuditLogRepository, AuditLogRepository>();
        services.AddScoped<IMobileImportJobRepository, MobileImportJobRepository>();
        services.AddScoped<IDuplicateExclusionRepository, DuplicateExclusionRepository>();

        // TimeProvider は .NET 標準
        services.AddSingleton(TimeProvider.System);

        // OS依存のパス解決
        services.AddSingleton<IAppDataPathProvider, DefaultAppDataPathProvider>();
        // This singleton needs ISecureSettingsService, which only AddPlatformServices registers,
        // so resolving it without that call fails.
        services.AddSingleton<IScanFolderResolver, ScanFolderResolver>();

        // QR コードの読み取り（ZXing.NET ベース）
        services.AddSingleton<IQrCodeReader, ZXingQrCodeReader>();

        // OS 依存（セキュア設定 / マシン ID）の解決は、エントリーポイントで AddPlatformServices() を呼んで行うこと。

        // Service（画面向けのユースケース層）
        services.AddScoped<CustomerService>();
        services.AddScoped<CustomerCardImportService>();
        services.AddScoped<IIndustryTagSplitService, IndustryTagSplitService>();

        services.AddScoped<ISnsOtherCleanupService, SnsOtherCleanupService>();

        services.AddScoped<IEventService, EventService>();
        // This registration is separate from the interface registration above, so within one scope
        // IEventService and EventService resolve to two different instances. The same holds for
        // SesProfileService below.
        services.AddScoped<EventService>();
        services.AddScoped<ISesProfileService, SesProfileService>();
        services.AddScoped<SesProfileService>();
        // Singletons here live for the whole application and must not take scoped services, such
        // as repositories, as dependencies.
        services.AddSingleton<ILicenseService, LicenseService>();
        // AddHttpClient registers a typed client: the implementation is transient and receives an
        // HttpClient from the client factory on each resolution.
        services.AddHttpClient<ILicenseHeartbeatService, LicenseHeartbeatService>();
        services.AddSingleton<IFeatureGate, FeatureGate>();
        services.AddSingleton<ICurrentUserService, CurrentUserService>();
        services.AddScoped<IUserAccountService, UserAccountService>();
        services.AddSingleton<IScanImageOptimizer, SkiaScanImageOptimizer>();
        services.AddSingleton<IScanQuotaState, AI_CRM.Core.Services.ScanQuotaState>();
        services.AddHttpClient<ICardScanService, CardScanService>();
        services.AddScoped<IKanaBackfillService, KanaBackfillService>();
        services.AddHttpClient<IMailRelayClient, MailRelayClient>();
        services.AddHttpClient<ISmtpSetupService, SmtpSetupService>();
        services.AddHttpClient<IUpdateService, UpdateService>();
        services.AddHttpClient<ISubscriptionPortalService, SubscriptionPortalService>();
        services.AddHttpClient<IManualLinkService, ManualLinkService>();
        services.AddHttpClient<ILicenseRetrievalService, LicenseRetrievalService>();
        // Transient, so every resolution creates a new importer instance.
        services.AddTransient<IHubSpotCsvImportService, HubSpotCsvImportService>();
        services.AddTransient<IContactsCsvImportService, ContactsCsvImportService>();
        services.AddScoped<IMessageTemplateService, MessageTemplateService>();
        services.AddScoped<IEmailSendService, EmailSendService>();
        services.AddScoped<IAttachmentService, AttachmentService>();
        services.AddScoped<ISnsMessageService, SnsMessageService>();
        services.AddScoped<PlaceholderResolverService>();
        services.AddScoped<ICustomFieldService, CustomFieldService>();
        services.AddScoped<IExportService, ExportService>();

        services.AddSingleton<IContactPhotoBuilder, SkiaContactPhotoBuilder>();
        // PDF のラスタライズ
        services.AddSingleton<IPdfPageRenderer, PdfiumPageRenderer>();
        // The draft and progress stores are singletons, so every scope and caller sees the same
        // instance.
        services.AddSingleton<IImportDraftStore, ImportDraftStore>();
        services.AddSingleton<IImportProgressStore, ImportProgressStore>();
        services.AddSingleton<IBusinessCardImageStore, SkiaBusinessCardImageStore>();

        // Google Contacts / Apple Contacts
        services.AddSingleton<IGoogleContactsService, GoogleContactsService>();
        services.AddSingleton<IAppleContactsService, AppleContactsService>();
        // The full namespace selects this CompanyService regardless of what the imported
        // namespaces contain.
        services.AddScoped<ICompanyService, AI_CRM.Core.Services.CompanyService>();
        services.AddScoped<IStartupMaintenanceService, StartupMaintenanceService>();
        // Cloud同期
        services.AddSingleton<ICloudFileHydrator, CloudFileHydrator>();
        services.AddSingleton<ICloudVault, LocalFolderVault>();
        services.AddSingleton<ICloudSyncService, CloudSyncService>();
        services.AddSingleton<ICloudFolderService, CloudFolderService>();

        // ─── モバイルインボックス ＋ インポート前ワークスペース ───
        services.AddSingleton<IMobileInboxPathResolver, MobileInboxPathResolver>();
        services.AddSingleton<IPcIdentityService, PcIdentityService>();
        services.AddSingleton<IMobileInboxFileSystem, PhysicalMobileInboxFileSystem>();
        services.AddSingleton<ICaptureStatusStore, CaptureStatusStore>();
        services.AddSingleton<IMobileInboxScanner, MobileInboxScanner>();
        services.AddSingleton<IMobileHandshakeService, MobileHandshakeService>();
        services.AddSingleton<IMobileInboxDeviceFolderRemover, PhysicalMobileInboxDeviceFolderRemover>();
        services.AddSingleton<IMobileInboxStatusDescriber, MobileInboxStatusDescriber>();
        services.AddSingleton<ICaptureCandidateLister, CaptureCandidateLister>();
        services.AddSingleton<ICaptureVerifier, CaptureVerifier>();
        services.AddSingleton<IMobileWorkspaceFileSystem, PhysicalMobileWorkspaceFileSystem>();
        services.AddSingleton<IMobileImportWorkspace, MobileImportWorkspace>();
        services.AddSingleton<IPendingPurger, PendingPurger>();

        services.AddScoped<IMobileCardPersister, MobileCardPersister>();
        services.AddScoped<IMobileCaptureImporter, MobileCaptureImporter>();
        services.AddScoped<IMobileInboxSweepService, MobileInboxSweepService>();
        services.AddScoped<IMobileInboxDeviceMaintenance, MobileInboxDeviceMaintenance>();

        // Returns the same collection so that calls can be chained, for example with
        // AddPlatformServices.
        return services;
    }
}
