/*
 * The screens' jobs through their view models as the program's DI builds them: AddAiCrmCore on a
 * SQLite file in a temporary folder, AddAiCrmViewModels and the platform services, with settings
 * kept in memory and TestUi standing in for the desktop's dialogs, pickers, dispatcher and windows.
 * Every test starts behind the program's start-up gates (trial licence, no members, so the owner
 * works as admin); each page comes from a scope of its own, as MainViewModel.CreatePage opens one.
 * The licence service carries a test public key, so a test can activate a key signed here. The
 * per-user folder points into the temporary folder, so the class runs with the other tests that
 * move it (one at a time).
 */
using System.Security.Cryptography;
using System.Text.Json;
using AI_CRM.Core.Domain;
using AI_CRM.Core.Domain.Entities;
using AI_CRM.Core.Domain.Enums;
using AI_CRM.Core.Domain.Queries;
using AI_CRM.Core.Domain.Results;
using AI_CRM.Core.Interfaces;
using AI_CRM.Core.Services;
using AI_CRM.Presentation;
using AI_CRM.Presentation.Services;
using AI_CRM.Presentation.ViewModels;
using AI_CRM.Presentation.ViewModels.Companies;
using AI_CRM.Presentation.ViewModels.Customers;
using AI_CRM.Presentation.ViewModels.Events;
using AI_CRM.Presentation.ViewModels.Meetings;
using AI_CRM.Presentation.ViewModels.Messages;
using AI_CRM.Presentation.ViewModels.Settings;
using AI_CRM.Services;
using AI_CRM.Services.Platform;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace AI_CRM.Tests.Presentation;

/// <summary>
/// Tests in one xUnit collection never run in parallel, so this class and the others in
/// UserFoldersCollection take turns changing the per-user folder variables.
/// </summary>
[Collection("UserFoldersCollection")]
public sealed class ScreenTests : IAsyncLifetime
{
    /// <summary>
    /// One key pair for the whole class. Its public key goes into LicenseService, so any key signed
    /// here verifies.
    /// </summary>
    private static readonly ECDsa Signer = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    /// <summary>
    /// The value from before the test is saved so DisposeAsync can put it back.
    /// </summary>
    private readonly string? _userConfig = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
    private readonly string _dir = Directory.CreateTempSubdirectory("aicrm-vm-").FullName;
    /// <summary>
    /// One TestUi instance serves every UI interface, so a test can both set its answers and read
    /// which windows it opened.
    /// </summary>
    private readonly TestUi _ui = new();
    /// <summary>
    /// Page scopes stay open until DisposeAsync. A view model keeps its scoped services, such as
    /// its DbContext, after Page returns, and disposing the scope early would dispose them.
    /// </summary>
    private readonly List<IServiceScope> _scopes = new();
    /// <summary>
    /// The collection is kept after the build so EveryPresentationRegistrationResolves can walk
    /// through it.
    /// </summary>
    private IServiceCollection _registrations = null!;
    private ServiceProvider _services = null!;

    public async ValueTask InitializeAsync()
    {
        // This must come first: AppDataPath.GetDir() is called in the next statement, and the
        // database path it gives must point into the temporary folder.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _dir);
        // MemorySettings and the LicenseService with the test key are registered after the
        // platform services, so they are the ones that get resolved.
        _registrations = new ServiceCollection()
            .AddAiCrmCore(Path.Combine(AppDataPath.GetDir(), "aicrm.db")).AddAiCrmViewModels().AddPlatformServices()
            .AddSingleton<ISecureSettingsService, MemorySettings>()
            .AddSingleton<ILicenseService>(sp => new LicenseService(sp.GetRequiredService<ISecureSettingsService>(),
                sp.GetRequiredService<IMachineIdentityService>(), [Convert.ToBase64String(Signer.ExportSubjectPublicKeyInfo())]));
        // Every interface of TestUi is registered last, so it replaces the platform registration
        // for each of those interfaces.
        foreach (var type in typeof(TestUi).GetInterfaces()) _registrations.AddSingleton(type, _ui);
        // With ValidateScopes on, a scoped service resolved from the root provider throws. That is
        // why Get is only for singletons and pages come through Page.
        _services = _registrations.BuildServiceProvider(new ServiceProviderOptions { ValidateScopes = true });
        // Every test begins behind the passed start-up gates. If the gates fail here, no test body
        // runs.
        Assert.True(await Get<AppStartupSequence>().RunStartupGatesAsync());
    }

    /// <summary>
    /// Disposal runs in order: scopes, then the provider, then the connection pools. The folder can
    /// only be deleted after that, once the variable has been restored.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        _scopes.ForEach(s => s.Dispose());
        await _services.DisposeAsync();
        SqliteConnection.ClearAllPools();
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _userConfig);
        Directory.Delete(_dir, true);
    }

    /// <summary>
    /// Resolves from the root provider, so it works only for singletons such as MainViewModel and
    /// the settings service.
    /// </summary>
    private T Get<T>() where T : notnull => _services.GetRequiredService<T>();

    /// <summary>A page (or service) from a scope of its own.</summary>
    private T Page<T>() where T : notnull
    {
        // The scope is tracked, so DisposeAsync closes it at the end of the test.
        var scope = _services.CreateScope();
        _scopes.Add(scope);
        return scope.ServiceProvider.GetRequiredService<T>();
    }

    /// <summary>
    /// Each customer is created through a CustomerService from a new scope. Any field not passed
    /// stays an empty string.
    /// </summary>
    private async Task<Customer> AddCustomerAsync(string last, string first, string segment = "", string rank = "", string company = "")
        => await Page<CustomerService>().CreateCustomerAsync(new Customer
            { LastName = last, FirstName = first, Segment = segment, Rank = rank, Company = company });

    /// <summary>
    /// A new scope means a new DbContext, so the customer is read from the database and not from
    /// the tracked entities of the page being tested.
    /// </summary>
    private Task<Customer?> ReloadAsync(int id) => Page<CustomerService>().GetWithDetailsAsync(id);

    [Fact]
    public void EveryPresentationRegistrationResolves()
    {
        using var scope = _services.CreateScope();
        // Every registration in the Presentation namespaces is resolved from a scope, because some
        // of them are scoped.
        foreach (var d in _registrations.Where(d => d.ServiceType.Namespace!.StartsWith("AI_CRM.Presentation")))
            Assert.NotNull(scope.ServiceProvider.GetRequiredService(d.ServiceType));
    }

    [Fact]
    public async Task CustomerListFiltersAndSorts()
    {
        await AddCustomerAsync("山田", "太郎", "SES", "B");
        await AddCustomerAsync("佐藤", "花子", "", "A");
        await AddCustomerAsync("鈴木", "一郎", "SES", "C");
        var list = Page<CustomerListViewModel>();
        await list.LoadAsync();
        // All three customers are listed before any filter is applied.
        Assert.Equal(3, list.TotalCount);

        // The customer without a segment drops out, which leaves ranks B and C.
        list.SegmentFilter = "SES";
        list.ApplySort(CustomerSortColumn.Rank);
        await list.SearchCommand.ExecuteAsync(null);
        // The first ApplySort on Rank sorts ascending, so B comes before C.
        Assert.Equal(new[] { "山田 太郎", "鈴木 一郎" }, list.Customers.Select(c => c.FullName));
        // Applying the same column a second time reverses the direction, so C comes before B.
        list.ApplySort(CustomerSortColumn.Rank);
        await list.SearchCommand.ExecuteAsync(null);
        Assert.Equal(new[] { "鈴木 一郎", "山田 太郎" }, list.Customers.Select(c => c.FullName));
    }

    [Fact]
    public async Task CustomerListPagesAtTheChosenPageSize()
    {
        // 51 customers at 50 per page make two pages, with one customer on the second.
        for (var i = 0; i < 51; i++) await AddCustomerAsync("顧客", $"{i}");
        var list = Page<CustomerListViewModel>();
        await list.LoadAsync();
        // The 次へ button asks again only when the command says its state changed.
        var enabled = false;
        // The handler records CanExecute at each change. If the change is never raised, enabled
        // stays false.
        list.NextPageCommand.CanExecuteChanged += (_, _) => enabled = list.NextPageCommand.CanExecute(null);

        list.PageSize = 50;
        await list.SearchCommand.ExecuteAsync(null);
        // After the search, the next-page state must have been announced as enabled.
        Assert.True(enabled);
        await list.NextPageCommand.ExecuteAsync(null);
        Assert.Equal("2 / 2 ページ（全 51 件）", list.PaginationLabel);
        Assert.Single(list.Customers);
    }

    [Fact]
    public async Task CustomerDetailSavesContactsSnsTagsAndEvents()
    {
        await Page<IEventService>().CreateEventAsync(new Event { Name = "交流会", EventDate = DateTime.Today });
        var detail = Page<CustomerDetailViewModel>();
        // An id of 0 opens the form for a new customer.
        await detail.LoadAsync(0);
        (detail.LastName, detail.FirstName) = ("山田", "太郎");
        detail.AddPhoneNumberCommand.Execute(null);
        detail.PhoneNumbers[0].Value = "03-1234-5678";
        detail.AddEmailAddressCommand.Execute(null);
        detail.EmailAddresses[0].Address = "taro@example.jp";
        detail.AddSnsAccountCommand.Execute(null);
        (detail.SnsAccounts[0].Kind, detail.SnsAccounts[0].HandleOrUrl) = (SnsKind.Line, "taro");
        (detail.NewTagName, detail.NewTagCategory) = ("ゴルフ", TagCategory.Hobby);
        // The tag and the event are added while the customer is still unsaved, so they are kept
        // until SaveCommand runs.
        await detail.AddTagCommand.ExecuteAsync(null);
        detail.SelectedAvailableEvent = detail.AvailableEvents.Single();
        await detail.AddEventCommand.ExecuteAsync(null);
        await detail.SaveCommand.ExecuteAsync(null);

        // A tag added to the saved customer, then both tags removed from the same screen.
        await detail.AddTagCommand.ExecuteAsync("釣り");
        // The customer is saved by now, so removing the tags reaches the database. The reload
        // below finds no tags.
        foreach (var tag in detail.Tags.ToList()) await detail.RemoveTagCommand.ExecuteAsync(tag);
        // Only one company exists, so AvailableCompanies holds exactly that one.
        await Page<ICompanyService>().GetOrCreateAsync("えにし商事");
        var edit = Page<CustomerDetailViewModel>();
        // CustomerId is set by the save, so this second page opens the stored customer.
        await edit.LoadAsync(detail.CustomerId);
        Assert.NotEmpty(edit.CreatedAtDisplay);
        // A company picked from the list, then another name typed over it.
        edit.SelectedCompany = edit.AvailableCompanies.Single();
        // Typing a name after picking a company wins. The saved customer's company ends up with
        // the typed name.
        edit.Company = "えにし商店";
        // The existing SNS entry is edited and a second one is added, and the save keeps both.
        edit.SnsAccounts[0].HandleOrUrl = "taro2";
        edit.AddSnsAccountCommand.Execute(null);
        (edit.SnsAccounts[1].Kind, edit.SnsAccounts[1].HandleOrUrl) = (SnsKind.Facebook, "yamada");
        await edit.SaveCommand.ExecuteAsync(null);

        var saved = (await ReloadAsync(detail.CustomerId))!;
        Assert.Equal("03-1234-5678", saved.PhoneNumbers.Single().Value);
        Assert.Equal("taro@example.jp", saved.EmailAddresses.Single().Value);
        // Ordering by Kind gives a fixed order to compare against.
        Assert.Equal(new[] { "taro2", "yamada" }, saved.SnsAccounts.OrderBy(s => s.Kind).Select(s => s.HandleOrUrl));
        Assert.Empty(saved.CustomerTags);
        // The event chosen before the first save is still linked after the second save.
        Assert.Equal("交流会", saved.CustomerEvents.Single().Event!.Name);
        Assert.Equal("えにし商店", (await Page<ICompanyService>().GetByIdAsync(saved.CompanyId!.Value))!.Name);
    }

    [Fact]
    public async Task BulkEditSetsSegmentRankAndTag()
    {
        var a = await AddCustomerAsync("山田", "太郎");
        await AddCustomerAsync("佐藤", "花子");
        // The tag exists before the list loads, so it is the only tag offered for bulk edits.
        await Page<ITagRepository>().GetOrCreateAsync("展示会", TagCategory.General);
        var list = Page<CustomerListViewModel>();
        await list.LoadAsync();
        // Both customers are selected, so every bulk action below applies to both.
        list.SelectAllCommand.Execute(null);
        // The segment is passed as the command parameter. The rank and the tag are read from
        // properties.
        await list.BulkEditSegmentCommand.ExecuteAsync("SES");
        list.BulkRank = "A";
        await list.BulkEditRankCommand.ExecuteAsync(null);
        list.SelectedBulkTag = list.AvailableTagsForBulk.Single();
        await list.BulkAddTagCommand.ExecuteAsync(null);

        var saved = (await ReloadAsync(a.Id))!;
        Assert.Equal(("SES", "A", "展示会"), (saved.Segment, saved.Rank, saved.CustomerTags.Single().Tag!.Name));
    }

    [Fact]
    public async Task OwnerAdminDeletesCustomer()
    {
        await AddCustomerAsync("山田", "太郎");
        var list = Page<CustomerListViewModel>();
        await list.LoadAsync();
        // The signed-in owner counts as admin, so the delete goes ahead.
        await list.DeleteCustomerCommand.ExecuteAsync(list.Customers.Single());
        // The list is searched again after the delete, so TotalCount reflects the database.
        await list.SearchCommand.ExecuteAsync(null);
        Assert.Equal(0, list.TotalCount);
    }

    [Fact]
    public async Task CompanyEditorCreatesAndEditsCompany()
    {
        var editor = Page<CompanyEditorViewModel>();
        // InitForCreate sets the editor up for a new company before its fields are filled in.
        editor.InitForCreate();
        editor.Name = "株式会社えにし";
        await editor.SaveCommand.ExecuteAsync(null);
        // A company the program makes from a customer's company name opens, is renamed and saved.
        var made = await Page<ICompanyService>().GetOrCreateAsync("えにし商店");
        var edit = Page<CompanyEditorViewModel>();
        await edit.LoadAsync(made.Id);
        (edit.Name, edit.PhoneNumber) = ("えにし商店 本店", "03-0000-0000");
        await edit.SaveCommand.ExecuteAsync(null);

        var list = Page<CompanyListViewModel>();
        list.SearchKeyword = "えにし";
        await list.LoadCompanies();
        // Both companies match the keyword. Order makes the comparison independent of the list's
        // own sort.
        Assert.Equal(new[] { "えにし商店 本店", "株式会社えにし" }, list.Companies.Select(c => c.Name).Order());
        Assert.Equal("03-0000-0000", (await Page<ICompanyService>().GetByIdAsync(made.Id))!.PhoneNumber);
    }

    [Fact]
    public async Task EventDetailCreatesAndUpdatesEvent()
    {
        var detail = Page<EventDetailViewModel>();
        // An id of 0 opens the form for a new event.
        await detail.LoadAsync(0);
        (detail.Name, detail.Location) = ("交流会", "東京");
        await detail.SaveCommand.ExecuteAsync(null);
        detail.Location = "大阪";
        // Saving a second time updates the same event. Single below proves no second event was
        // created.
        await detail.SaveCommand.ExecuteAsync(null);

        var list = Page<EventListViewModel>();
        await list.LoadAsync();
        Assert.Equal("大阪", list.Events.Single().Location);
    }

    [Fact]
    public async Task MeetingRecordsAddAndEdit()
    {
        await AddCustomerAsync("山田", "太郎", company: "えにし商事");
        var page = Page<MeetingRecordListViewModel>();
        await page.BeginAddRecordCommand.ExecuteAsync(null);
        (page.SelectedCustomer, page.EditingTitle) = (page.FilteredCustomers.Single(), "初回訪問");
        await page.SaveRecordCommand.ExecuteAsync(null);
        await page.EditRecordCommand.ExecuteAsync(page.Records.Single());
        // Editing a record selects its customer from the same filtered list, so the picker shows
        // it.
        Assert.Contains(page.SelectedCustomer!, page.FilteredCustomers);
        page.EditingTitle = "再訪";
        await page.SaveRecordCommand.ExecuteAsync(null);

        await page.LoadRecordsCommand.ExecuteAsync(null);
        // After reloading, the record shows the new title and the company taken from its customer.
        Assert.Equal(("再訪", "えにし商事"), (page.Records.Single().Title, page.Records.Single().Company));
    }

    [Fact]
    public async Task TemplatesCreateCopyDeleteWithChipsTheResolverReplaces()
    {
        var editor = Page<MessageTemplateEditorViewModel>();
        editor.InitForCreate();
        (editor.TemplateName, editor.Subject) = ("御礼", "{{イベント名}}の御礼");
        // Putting every placeholder into the body lets the last assertion check that the resolver
        // replaces all of them.
        editor.Body = string.Join("\n", MessageTemplateEditorViewModel.Placeholders);
        // TestUi returns this path from the file picker, so the file is written before the command
        // runs.
        _ui.NextFile = Path.Combine(_dir, "案内.pdf");
        await File.WriteAllTextAsync(_ui.NextFile, "%PDF-1.4");
        await editor.AddAttachmentCommand.ExecuteAsync(null);
        await editor.SaveCommand.ExecuteAsync(null);
        // An attachment removed in the editor keeps its file when the edit is cancelled.
        var edit = Page<MessageTemplateEditorViewModel>();
        await edit.LoadAsync((await Page<IMessageTemplateService>().GetAllTemplatesAsync()).Single().Id);
        var attached = edit.Attachments.Single();
        // The attachment is removed and the edit is cancelled. The file on disk must survive both.
        edit.RemoveAttachmentCommand.Execute(attached);
        edit.CancelCommand.Execute(null);
        Assert.True(File.Exists(attached.FilePath));
        var list = Page<MessageTemplateListViewModel>();
        await list.LoadTemplatesCommand.ExecuteAsync(null);
        // Copying opens the editor for the copy as MainViewModel.CurrentView. MainViewModel is a
        // singleton, so Get reaches it.
        await list.CopyTemplateCommand.ExecuteAsync(list.Templates.Single());
        await ((MessageTemplateEditorViewModel)Get<MainViewModel>().CurrentView).SaveCommand.ExecuteAsync(null);
        await list.LoadTemplatesCommand.ExecuteAsync(null);
        Assert.Equal(new[] { "御礼", "御礼 のコピー" }, list.Templates.Select(t => t.Name).Order());
        // Deleting the original leaves only the copy, whose body holds every placeholder.
        await list.DeleteTemplateCommand.ExecuteAsync(list.Templates.First(t => t.Name == "御礼"));

        var template = (await Page<IMessageTemplateService>().GetAllTemplatesAsync()).Single();
        var resolved = Page<PlaceholderResolverService>().Resolve(template.Body,
            new Customer { LastName = "山田", FirstName = "太郎" }, new Event { Name = "交流会", Location = "東京" });
        // No placeholder marker is left once the customer and event are filled in.
        Assert.DoesNotContain("{{", resolved);
    }

    [Fact]
    public async Task SentMailReachesTheServerAndTheHistory()
    {
        // The mail sink listens locally. The settings below point SMTP at its port, and a send
        // interval of 0 avoids any wait between mails.
        await using var sink = await MailSink.StartAsync();
        foreach (var (key, value) in new[] { ("smtp_host", "127.0.0.1"), ("smtp_port", $"{sink.Port}"), ("smtp_from_email", "me@example.jp"), ("send_interval_ms", "0") })
            Get<ISecureSettingsService>().Set(key, value);
        await Page<CustomerService>().CreateCustomerAsync(new Customer
            { LastName = "山田", FirstName = "太郎", EmailAddresses = [new() { Value = "yamada@example.jp", IsPrimary = true }] });
        var send = Page<IndividualEmailSendViewModel>();
        await send.InitializeAsync();
        // The recipient is checked before the search runs, and the subject and body are written
        // before it too.
        send.FilteredRecipients.Single().IsChecked = true;
        (send.Subject, send.Body) = ("ご案内", "{{姓}}様");
        // A search with the mail already written leaves the Send button enabled.
        var sendEnabled = false;
        send.SendCommand.CanExecuteChanged += (_, _) => sendEnabled = send.SendCommand.CanExecute(null);
        await send.SearchRecipientsCommand.ExecuteAsync(null);
        // The search must have announced that Send is still enabled.
        Assert.True(sendEnabled);
        await send.SendCommand.ExecuteAsync(null);
        // The {{姓}} placeholder is replaced with the customer's last name before sending.
        Assert.StartsWith("山田様", sink.Messages.Single().TextBody);
        // The reset form searches again, so the customer is listed for the next mail.
        for (var i = 0; i < 50 && send.FilteredRecipients.Count == 0; i++) await Task.Delay(100);
        Assert.Equal("山田 太郎", send.FilteredRecipients.Single().FullName);

        var history = Page<MessageHistoryViewModel>();
        await history.LoadHistoriesCommand.ExecuteAsync(null);
        // The send is recorded in the history with the status Sent.
        Assert.Equal(DeliveryStatus.Sent, history.Histories.Single().Details.Single().Status);
    }

    [Fact]
    public async Task TagManagementRenamesAndMerges()
    {
        var a = await AddCustomerAsync("山田", "太郎");
        var service = Page<CustomerService>();
        await service.AddTagAsync(a.Id, "ごるふ", TagCategory.Hobby);
        await service.AddTagAsync(a.Id, "釣り", TagCategory.Hobby);
        var tags = Page<TagManagementViewModel>();
        await tags.LoadTagsCommand.ExecuteAsync(null);
        tags.StartRenameCommand.Execute(tags.FilteredTags.Single(t => t.Name == "ごるふ"));
        tags.RenameText = "ゴルフ";
        // Renaming the tag written in hiragana to katakana keeps it attached to the customer.
        await tags.ConfirmRenameCommand.ExecuteAsync(null);
        tags.ToggleSelectCommand.Execute(tags.FilteredTags.Single(t => t.Name == "釣り"));
        tags.MergeTargetTag = tags.MergeTargetCandidates.Single(t => t.Name == "ゴルフ");
        // Merging the selected tag into the renamed one leaves the customer with that single tag.
        await tags.MergeSelectedCommand.ExecuteAsync(null);

        Assert.Equal("ゴルフ", (await ReloadAsync(a.Id))!.CustomerTags.Single().Tag!.Name);
    }

    [Fact]
    public async Task SnsOtherCleanupMovesNotesToMemo()
    {
        // The Other entries are two notes and one handle. Cleanup moves the notes into Memo and
        // keeps the handle.
        var a = await Page<CustomerService>().CreateCustomerAsync(new Customer
        {
            LastName = "山田", FirstName = "太郎",
            SnsAccounts = [new() { Kind = SnsKind.Other, HandleOrUrl = "営業時間は平日9時から18時までです" },
                           new() { Kind = SnsKind.Other, HandleOrUrl = "QRコードあり" },
                           new() { Kind = SnsKind.Other, HandleOrUrl = "@taro_yamada" }],
        });
        var cleanup = Page<SnsOtherCleanupViewModel>();
        await cleanup.PreviewCommand.ExecuteAsync(null);
        // The preview must find targets before the cleanup is executed.
        Assert.True(cleanup.HasTargets);
        await cleanup.ExecuteCommand.ExecuteAsync(null);

        var saved = (await ReloadAsync(a.Id))!;
        Assert.Contains("営業時間", saved.Memo);
        Assert.Equal("@taro_yamada", saved.SnsAccounts.Single().HandleOrUrl);
    }

    [Fact]
    public async Task SegmentsAndRanksReachTheCustomerForm()
    {
        var settings = Page<SettingsViewModel>();
        settings.NewSegment = "VIP";
        settings.AddSegmentCommand.Execute(null);
        // Each new value is saved right after it is added. A detail page from a separate scope
        // then offers it.
        settings.SaveSegmentsCommand.Execute(null);
        settings.NewRank = "S";
        settings.AddRankCommand.Execute(null);
        settings.SaveRanksCommand.Execute(null);

        var detail = Page<CustomerDetailViewModel>();
        Assert.Contains("VIP", detail.Segments);
        Assert.Contains("S", detail.RankOptions);
    }

    [Fact]
    public void BackupLandsInTheDocumentsFolder()
    {
        // A Documents folder that doesn't exist yet, as on a fresh Linux user.
        var documents = Path.Combine(_dir, "Documents");
        // The Documents folder does not exist yet, so the backup has to create it. The finally
        // block clears the variable again.
        Environment.SetEnvironmentVariable("XDG_DOCUMENTS_DIR", documents);
        try
        {
            var settings = Page<SettingsViewModel>();
            settings.BackupDatabaseCommand.Execute(null);
            // The status message names the Documents folder as the place the backup file was
            // written.
            Assert.StartsWith($"バックアップ完了: {documents}/aicrm_backup_", settings.StatusMessage);
            // The backup is the only file in that folder.
            Assert.Single(Directory.GetFiles(documents));
        }
        finally { Environment.SetEnvironmentVariable("XDG_DOCUMENTS_DIR", null); }
    }

    [Fact]
    public async Task LicensedTeamAddsMember()
    {
        // The payload is signed with the class key using SHA-256 and encoded as a licence key, so
        // activation verifies it against the key registered in InitializeAsync.
        var payload = JsonSerializer.SerializeToUtf8Bytes(new LicensePayload { Name = "えにし商事", Plan = "lifetime", Tier = "business", Seats = 5 });
        var key = LicenseKeyCodec.Encode(payload, Signer.SignData(payload, HashAlgorithmName.SHA256));
        Assert.Equal(LicenseState.Active, Get<ILicenseService>().Activate(key).State);

        var settings = Page<SettingsViewModel>();
        // Team settings are shown only after the licence is activated.
        Assert.True(settings.ShowTeamSettings);
        var team = settings.TeamUsersVm;
        (team.NewUserName, team.NewUserIsAdmin, team.NewPin) = ("佐藤", true, "1234");
        await team.AddUserCommand.ExecuteAsync(null);
        // After one member is added, the seat count reads 1 in use out of 5.
        Assert.Equal("利用中 1 / 契約席数 5", team.SeatText);
    }

    [Fact]
    public async Task AuditLogListsChanges()
    {
        await AddCustomerAsync("山田", "太郎");
        var log = Page<AuditLogViewModel>();
        await log.LoadAsync();
        // Creating a customer leaves an audit row that is shown as a customer insert.
        Assert.Contains(log.Rows, r => r.EntityText == "お客様" && r.ActionText == "登録");
    }

    [Fact]
    public async Task MembersMeetTheLoginWindow()
    {
        // With no members, the owner runs as admin and no window is opened.
        Assert.True(Get<ICurrentUserService>().IsAdmin);
        Assert.Empty(_ui.Opened);
        // Adding a member and signing out means the next pass through the gates asks for a login.
        Assert.True((await Page<IUserAccountService>().AddUserAsync("佐藤", UserRole.Admin, "2468")).Success);
        Get<ICurrentUserService>().SignOut();
        // TestUi answers the login window with this PIN.
        _ui.Pin = "2468";

        // The gates open the login window once and sign in the member whose PIN matches.
        Assert.True(await Get<AppStartupSequence>().RunStartupGatesAsync());
        Assert.Equal(new[] { "login" }, _ui.Opened);
        Assert.Equal("佐藤", Get<ICurrentUserService>().CurrentUser!.DisplayName);
    }

    [Fact]
    public async Task EndedTrialAsksForAKeyAndQuitStops()
    {
        // The trial start is moved 61 days back, so the gates stop at the licence window and
        // return false.
        Get<ISecureSettingsService>().Set("license_trial_start", DateTime.UtcNow.AddDays(-61).ToString("yyyy-MM-dd"));
        Assert.False(await Get<AppStartupSequence>().RunStartupGatesAsync());
        Assert.Equal(new[] { "license" }, _ui.Opened);
    }
}
