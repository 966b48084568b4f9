/*
 * Runs a multi-step import screen: the user picks an import kind and files, then an event and a
 * segment, and the files are read by the card-scan or CSV services into ExtractedCustomerVm rows.
 * There are two paths through it. Kinds for which RegistersWhileReading is true register each row
 * as soon as it is read (RegisterNowAsync) and record per-file and per-page progress through
 * _progress and the progress store. The other kinds collect rows, save them as a draft, look for
 * duplicates and register only in ConfirmImport. InitializeAsync must run first, because restoring
 * a draft or resuming progress selects from the event and segment lists it loads.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using AI_CRM.Core.Domain.Entities;
using AI_CRM.Core.Domain.Enums;
using AI_CRM.Core.Domain.Import;
using AI_CRM.Core.Domain.Results;
using AI_CRM.Core.Exceptions;
using AI_CRM.Core.Interfaces;
using AI_CRM.Core.Services;
using AI_CRM.Presentation.Abstractions;
using AI_CRM.Presentation.ViewModels.Base;
using AI_CRM.Presentation.ViewModels.Customers;
using AI_CRM.Presentation.ViewModels.Events;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using AI_CRM.Core.Interfaces.MobileInbox;

namespace AI_CRM.Presentation.ViewModels.Import;

/// <summary>
/// Import wizard state: 8 steps.
///   Step 1: Select import type
///   Step 2: Select source file(s)
///   Step 3: Choose event and segment
///   Step 4: Read the files with AI
///   Step 5: Review and edit extracted data
///   Step 6: Check for duplicates
///   Step 7: Merge settings and confirm import
///   Step 8: Done
/// </summary>
public partial class ImportWizardViewModel : ViewModelBase, ILeaveGuard
{
    /// <summary>Saves the draft every this many extracted cards (covers the case where the app is
    /// closed without going through the guarded "back" path).</summary>
    private const int DraftSaveEveryExtracted = 5;
    /// <summary>
    /// Counts the duplicate checks ConfirmImport has handled, including ones it passed over, not
    /// just the ones it registered. With 25 checks the draft is rewritten after the 10th and the
    /// 20th, so their IsImported flags survive a crash; a run that finishes then deletes the draft.
    /// </summary>
    private const int DraftSaveEveryImported = 10;
    /// <summary>
    /// Optional. When it is null, SaveDraft, DiscardDraft and OfferDraftRestoreAsync return without
    /// doing anything, and no earlier reading is offered at start-up.
    /// </summary>
    private readonly IImportDraftStore? _draftStore;
    /// <summary>
    /// Remembers how far the current reading got, file by file, so that an interrupted run can be
    /// carried on from where it stopped instead of being read again from the first page.
    /// </summary>
    private readonly IImportProgressStore? _progressStore;
    /// <summary>The progress of the current reading.</summary>
    private ImportProgress? _progress;
    /// <summary>
    /// The previous reading the user chose to <i>continue</i>. The progress of the files chosen now
    /// is drawn from it, so pages already registered are skipped.
    /// </summary>
    private ImportProgress? _resumeFrom;
    /// <summary>
    /// Counts rows added on the review path since the last draft write, and is reset at the start
    /// of each reading. With 12 rows the draft is written after the 5th and the 10th, and again
    /// when the reading ends.
    /// </summary>
    private int _extractedSinceDraftSave = 0;
    /// <summary>
    /// Created by each RunAnalysisAsync and disposed when its loop ends; ConfirmLeaveAsync cancels
    /// it. The token is only checked between files, pairs and PDF page groups, so a card already
    /// being read finishes first.
    /// </summary>
    private CancellationTokenSource? _analysisCts;

    // ── Services ──
    private readonly ICardScanService _cardScanService;
    /// <summary>
    /// Both CSV services return plain rows, which RunAnalysisAsync copies field by field into
    /// ExtractedCustomerVm; these never go through the card-scan service.
    /// </summary>
    private readonly IHubSpotCsvImportService _hubSpotCsvImportService;
    private readonly IContactsCsvImportService _contactsCsvImportService;
    /// <summary>
    /// Used here only to find possible duplicates: once per selected row in RunDuplicateCheckAsync,
    /// and by e-mail and then by name in FindSameCustomerAsync.
    /// </summary>
    private readonly CustomerService _customerService;
    /// <summary>
    /// Both registration paths call ImportAsync with a request from BuildRequest. On the
    /// card-by-card path, its WasCreated result decides whether the card counts as created or as
    /// linked.
    /// </summary>
    private readonly CustomerCardImportService _cardImportService;
    /// <summary>
    /// Supplies the event list in InitializeAsync. It creates at most one event per resolved
    /// target, through ResolveImportTargetAsync.
    /// </summary>
    private readonly EventService _eventService;
    /// <summary>
    /// The settings keys read here are pdf_card_import_mode, segment_list and mobile_inbox_path.
    /// </summary>
    private readonly ISecureSettingsService _settingsService;

    // Services added for presentation-layer abstractions
    private readonly IScanFolderResolver _scanFolderResolver;
    /// <summary>
    /// Passed to every ExtractedCustomerVm built from a scan or a draft; this class never calls it
    /// directly.
    /// </summary>
    private readonly IBusinessCardImageStore _businessCardImageStore;
    /// <summary>
    /// Renders PDF pages to temporary image files and deletes them through CleanupTemp; the paths
    /// it returns are tracked in _tempPageFiles until a new reading or a discard.
    /// </summary>
    private readonly IPdfPageRenderer _pdfPageRenderer;
    private readonly IDialogService _dialogService;
    private readonly IFilePickerService _filePicker;
    private readonly IClipboardService _clipboard;
    private readonly IChildWindowService _childWindowService;
    private readonly INavigationService _navigationService;
    /// <summary>
    /// Turns the configured inbox path into the status text shown when the mobile-inbox choice is
    /// selected.
    /// </summary>
    private readonly IMobileInboxStatusDescriber _mobileInboxStatus;

    // ── Import type selection ──
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsMobileInboxSelected))]
    [NotifyCanExecuteChangedFor(nameof(NextCommand))]
    [NotifyPropertyChangedFor(nameof(RegistersWhileReading))]
    [NotifyPropertyChangedFor(nameof(DisplayTotalSteps))]
    [NotifyPropertyChangedFor(nameof(DisplayStepTitle))]
    [NotifyPropertyChangedFor(nameof(NextButtonText))]
    [NotifyPropertyChangedFor(nameof(RegisteredProgressText))]
    private ImportType _selectedImportType;

    /// <summary>
    /// Set in the constructor from a setting and replaced when a draft or progress is restored. It
    /// decides how PdfCardGrouping.Plan splits the rendered pages and whether AnalyzePdfGroupAsync
    /// reads each group as the front and back of one card.
    /// </summary>
    [ObservableProperty]
    private PdfCardImportMode _pdfCardMode;

    // ── Wizard step tracking ──
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(NextCommand))]
    [NotifyCanExecuteChangedFor(nameof(BackCommand))]
    [NotifyPropertyChangedFor(nameof(IsLastStep))]
    [NotifyPropertyChangedFor(nameof(ShowLastStepActions))]
    [NotifyPropertyChangedFor(nameof(DisplayStep))]
    [NotifyPropertyChangedFor(nameof(DisplayTotalSteps))]
    [NotifyPropertyChangedFor(nameof(DisplayStepTitle))]
    [NotifyPropertyChangedFor(nameof(NextButtonText))]
    private int _currentStep = 1;

    // ── File selection ──
    [ObservableProperty] private ObservableCollection<string> _selectedFilePaths = new();

    // ── Event selection ──
    [ObservableProperty] private ObservableCollection<EventVm> _availableEvents = new();
    
    /// <summary>
    /// Null means no existing event. ResolveImportTargetAsync uses it only when IsCreatingNewEvent
    /// is false, and SaveDraft stores its Id.
    /// </summary>
    [ObservableProperty] private EventVm? _selectedEvent;
    /// <summary>
    /// When true, the three new-event fields below are what ResolveImportTargetAsync turns into an
    /// event, provided the name is not blank; all of them are written into the draft.
    /// </summary>
    [ObservableProperty] private bool _isCreatingNewEvent;
    [ObservableProperty] private string _newEventName = "";
    [ObservableProperty] private DateTime _newEventDate = DateTime.Today;
    [ObservableProperty] private string _newEventLocation = "";
    
    /// <summary>"分類を付けない" — the label shown for an empty <see cref="ImportSegment"/>.
    /// Avoids handing the user a blank picker, which is indistinguishable from a broken one.</summary>
    public const string NoSegmentOption = "（分類を付けない）";

    // ── Import segment assigned to all imported customers ──
    // Empty until InitializeAsync builds the real options.
    [ObservableProperty] private string _importSegment = string.Empty;
    /// <summary>
    /// Rebuilt by InitializeAsync with NoSegmentOption first. Restoring a draft or progress applies
    /// its saved segment only if that segment is still in this list.
    /// </summary>
    [ObservableProperty] private ObservableCollection<string> _importSegmentOptions = new();

    // ── Analysis section ──
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(NextCommand))]
    [NotifyCanExecuteChangedFor(nameof(BackCommand))]
    private bool _isAnalyzing;
    /// <summary>
    /// AnalyzeTotal starts as the number of selected files and grows for PDFs that have more than
    /// one page group. AnalyzeProgress moves once per file, pair or group, including skipped and
    /// failed ones, so a finished reading fills the bar.
    /// </summary>
    [ObservableProperty] private int _analyzeProgress;
    [ObservableProperty] private int _analyzeTotal;
    [ObservableProperty] private string _analyzeStatusMessage = "「次へ」を押すと、AIが自動で文字の読み取りを始めます。";
    /// <summary>
    /// Replaced rather than cleared at each reading. OnAnalyzeErrorsChanged hooks every new
    /// collection so that AnalyzeErrorsText follows it.
    /// </summary>
    [ObservableProperty] private ObservableCollection<string> _analyzeErrors = new();
    /// <summary>
    /// Decides what Next does on step 4: false runs the reading, true moves on to step 5.
    /// SelectFiles and ContinueReading reset it; every finished reading and a restored draft set
    /// it.
    /// </summary>
    private bool _analysisCompleted;
    /// <summary>
    /// The page-image files PDFs were rendered to. The cards read from them point at them, so they
    /// are kept until the reading is started again or discarded.
    /// </summary>
    private readonly List<string> _tempPageFiles = new();

    // ── Results ──
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(RegisteredProgressText))]
    private int _createdCount;
    /// <summary>
    /// Counted only on the card-by-card path, together with CreatedCount; both are reset at the
    /// start of each reading and by ContinueReading.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(RegisteredProgressText))]
    private int _linkedCount;

    /// <summary>
    /// Fixed once per card-by-card reading by ResolveImportTargetAsync, with the contact date
    /// below, so every card of that reading joins the same event; ShowImportedCustomers passes it
    /// on as well.
    /// </summary>
    private int? _instantEventId;
    private DateTime _instantContactDate;
    /// <summary>
    /// Whether the PDF currently being read counts its own progress; a file that failed before
    /// that is counted once by the reading loop.
    /// </summary>
    private bool _currentPdfCounted;

    /// <summary>
    /// Rows that created a new customer during the current card-by-card reading. Cleared when a
    /// reading starts, and offered to the social-account dialog when a reading ends without being
    /// cancelled.
    /// </summary>
    private readonly List<ExtractedCustomerVm> _createdInThisRun = new();

    /// <summary>
    /// Shown for the mobile-inbox choice; no step runs for that choice, because CanNext keeps the
    /// Next button disabled on step 1.
    /// </summary>
    public string MobileInboxGuidanceText { get; } =
        "スマホの「えにし」で撮った名刺は、このパソコンが自動で受け取ります。"
        + "この画面での操作は要りません。受け取った名刺は、そのまま顧客一覧に増えていきます。";

    /// <summary>
    /// Placeholder until RefreshMobileInboxStatusAsync replaces it once the mobile inbox is
    /// selected.
    /// </summary>
    [ObservableProperty] private string _mobileInboxStatusText = "接続状態を確認しています…";

    // ── Confirm step ──
    [ObservableProperty] private ObservableCollection<ExtractedCustomerVm> _extractedCustomers = new();
    /// <summary>
    /// Changing it writes IsSelected on every row through OnSelectAllExtractedChanged; rows can
    /// still be toggled one by one afterwards.
    /// </summary>
    [ObservableProperty] private bool _selectAllExtracted = true;

    /// <summary>
    /// Set once either path has finished registering. It hides the last-step actions, and the leave
    /// and back prompts stop counting pending rows while it is true.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowLastStepActions))]
    [NotifyPropertyChangedFor(nameof(ShowInstantCompletion))]
    private bool _importCompleted;

    // ── Duplicate check step ──
    [ObservableProperty] private ObservableCollection<DuplicateCheckVm> _duplicateChecks = new();
    /// <summary>
    /// Set back to true by each duplicate check. Toggling it overwrites IsNewCustomer on every
    /// check, including checks that found candidates.
    /// </summary>
    [ObservableProperty] private bool _selectAllNewCustomers = true;

    // ── Post-import review section ──
    [ObservableProperty] private string _importStatusMessage = "";
    /// <summary>
    /// Id of the event ResolveImportTargetAsync created, kept so that later calls reuse it rather
    /// than create another. It is saved into the draft, and cleared when files are picked again or
    /// a duplicate check starts.
    /// </summary>
    private int? _createdEventId;

    /// <summary>
    /// Photos per person in the front-and-back photo import. Step 2 refuses any other count, and
    /// the pair loop advances the bar by this much for a full pair.
    /// </summary>
    private const int FrontBackPhotoCount = 2;

    /// <summary>
    /// Confirms (returns true) that the user wants to stop the work behind this screen
    /// because they were switching screens or closing the app.
    /// </summary>
    public async Task<bool> ConfirmLeaveAsync(bool closingApp = false)
    {
        // Returns true to allow leaving. The checks are ordered by what is at stake: a
        // registration in progress blocks leaving, a reading in progress may be cancelled after
        // the user confirms, and rows read but not yet registered are saved before asking.
        var action = closingApp ? "えにしを終了し" : "この画面を離れ";

        // In this class IsBusy is set only by ConfirmImport, so this covers the review path's
        // registration loop.
        if (IsBusy)
        {
            // Registration to the customer list may be half way through; cancelling it
            // would leave some of the selected cards unregistered.
            await _dialogService.InfoAsync(
                "名刺を登録している途中です。\n\n"
                + "「○件を登録しました。」と表示されるまで、そのままお待ちください。",
                title: "登録中");
            // The dialog only informs; leaving is refused without giving the user a choice.
            return false;
        }

        // The card-by-card path and the review path lose different things, so the warning is
        // worded from RegistersWhileReading: cards already registered on the one, rows that will
        // be kept as a draft on the other.
        if (IsAnalyzing)
        {
            // Cancelling keeps what was read: registered cards are already safe, the rest is
            // saved as a draft.
            var loss = RegistersWhileReading
                ? $"ここまでに読み取った {CreatedCount + LinkedCount} 件は、お客様として登録済みです。"
                    + RemainingGuidance
                : $"中断しても、ここまでに読み取った {ExtractedCustomers.Count} 件は保存されます。"
                    + "次に「名刺を読み取る」を開くと、続きから確認・登録できます。";

            if (!await _dialogService.ConfirmAsync(
                    "名刺を読み取っている途中です。\n\n" + loss + $"\n\n読み取りを中断して{action}ますか？",
                    title: "読み取り中",
                    icon: DialogIcon.Warning))
            {
                // Declining keeps both the reading and the screen.
                return false;
            }

            // This only requests cancellation. The reading loop notices it at its next file, pair
            // or group and then runs its own ending, which may be after this method has already
            // returned true.
            _analysisCts?.Cancel();
            // Writes the rows read so far; on the review path the reading's own ending saves again
            // once its loop stops, catching any rows added after this point.
            if (!RegistersWhileReading)
                SaveDraft(); // card-by-card registration keeps its own progress; don't touch it

            return true;
        }

        // Whatever was saved while reading is the guard against losing it, so ask about the
        // work actually in hand: cards read but not yet confirmed and registered.
        var pending = PendingCount;
        // PendingCount counts rows whose IsImported is false, so rows already registered by an
        // interrupted ConfirmImport are not asked about.
        if (!ImportCompleted && pending > 0)
        {
            // Saved before the question, so the rows are kept whether the user stays or leaves.
            SaveDraft();
            return await _dialogService.ConfirmAsync(
                $"読み取った名刺 {pending} 件は、まだ登録されていません。\n\n"
                + "読み取り結果は保存してあるので、次に「名刺を読み取る」を開くと続きから登録できます。\n\n"
                + $"{action}ますか？",
                title: "まだ登録していません",
                icon: DialogIcon.Warning);
        }

        // Nothing read is waiting, or registration has finished: leaving needs no confirmation.
        return true;
    }

    // Injected via constructor
    public ImportWizardViewModel(
        ICardScanService cardScanService,
        IHubSpotCsvImportService hubSpotCsvImportService,
        IContactsCsvImportService contactsCsvImportService,
        CustomerService customerService,
        CustomerCardImportService cardImportService,
        EventService eventService,
        ISecureSettingsService settingsService,
        IScanFolderResolver scanFolderResolver,
        IBusinessCardImageStore businessCardImageStore,
        IPdfPageRenderer pdfPageRenderer,
        IDialogService dialogService,
        IFilePickerService filePicker,
        IClipboardService clipboard,
        IChildWindowService childWindowService,
        INavigationService navigationService,
        IMobileInboxStatusDescriber mobileInboxStatus,
        IImportDraftStore? draftStore = null,
        IImportProgressStore? progressStore = null
        )
    {
        // The two stores are optional. Without the draft store, draft saving and restoring do
        // nothing; without the progress store, PrepareProgressAsync leaves _progress null, so no
        // file is skipped or resumed.
        _draftStore = draftStore;
        _progressStore = progressStore;
        _cardScanService = cardScanService;
        _hubSpotCsvImportService = hubSpotCsvImportService;
        _contactsCsvImportService = contactsCsvImportService;
        _customerService = customerService;
        _cardImportService = cardImportService;
        _eventService = eventService;
        _settingsService = settingsService;
        _scanFolderResolver = scanFolderResolver;
        _businessCardImageStore = businessCardImageStore;
        _pdfPageRenderer = pdfPageRenderer;
        _dialogService = dialogService;
        _filePicker = filePicker;
        _clipboard = clipboard;
        _childWindowService = childWindowService;
        _navigationService = navigationService;
        _mobileInboxStatus = mobileInboxStatus;

        // A missing or unreadable setting falls back to WholeCard.
        PdfCardMode = Enum.TryParse<PdfCardImportMode>(
            _settingsService.Get("pdf_card_import_mode"),
            out var mode) ? mode : PdfCardImportMode.SingleDocument;
    }

    /// <summary>
    /// Must run before the wizard is used. After loading the lists it may jump straight to step 5
    /// with a restored draft, or to step 4 with a resumed reading already running.
    /// </summary>
    public async Task InitializeAsync()
    {
        // Load existing active events for the Step 3 combo dropdown
        var events = await _eventService.GetAllEventsAsync();
        // A fresh collection replaces the old one, so a second call does not add the events twice.
        // Each label is the name followed by the date as yyyy/MM/dd.
        AvailableEvents = new ObservableCollection<EventVm>(
            events.Select(e => new EventVm
            {
                Id        = e.Id,
                Name      = e.Name,
                EventDate = e.EventDate,
                Location  = e.Location,
                // Label built in code-behind is fine; simpler here to embed it in VM
                Label     = $"{e.Name}　({e.EventDate:yyyy/MM/dd})",
            }));

        // Load import segments (a JSON list setting) for the segment picker.
        var segmentsJson = _settingsService.Get("segment_list");
        // A missing or empty setting gives no categories, and a JSON null gives an empty list
        // through ?? new(). Malformed JSON would make Deserialize throw out of InitializeAsync.
        var segments     = string.IsNullOrEmpty(segmentsJson)
            ? new List<string>() : JsonSerializer.Deserialize<List<string>>(segmentsJson) ?? new();
        // Prepend a blank choice: segments are an optional further split, so the default
        // must read as "none" rather than as one of the categories.
        ImportSegmentOptions = new ObservableCollection<string>(new[] { NoSegmentOption }.Concat(segments));
        // Starts on the "none" choice; MapToDraft turns it into an empty segment on every
        // registered customer.
        ImportSegment        = NoSegmentOption;

        // Offer to carry on a reading that was interrupted last time, including one that was lost
        // because the program crashed. Done after the lists it might write into are loaded, so the
        // event or segment it refers to can be put back in place.
        await OfferDraftRestoreAsync();

        // An interrupted card-by-card reading is registered as it goes, so it's safe to offer that
        // at any time.
        await OfferResumeAsync();
    }

    // ---------------------------------------------------------------
    // Step navigation
    // ---------------------------------------------------------------

    private bool CanNext()
    {
        // Disabled during a reading so that a second RunAnalysisAsync cannot start over the first;
        // the NotifyCanExecuteChangedFor attribute on IsAnalyzing re-evaluates this.
        if (IsAnalyzing) return false;
        // On the mobile-inbox step there is nothing to choose.
        if (CurrentStep == 1 && IsMobileInboxSelected) return false;
        return true;
    }

    /// <summary>
    /// Example: three photos chosen for the front-and-back kind gives true, and so does none; any
    /// count for another kind gives false.
    /// </summary>
    private bool IsFrontBackPhotoCountWrong(int count) =>
        SelectedImportType == ImportType.PhoneCardFrontBack && count != FrontBackPhotoCount;

    /// <summary>
    /// With a count of 0 the message omits the "currently selected" figure and simply ends the
    /// sentence.
    /// </summary>
    private Task ShowFrontBackPhotoCountMessageAsync(int count) =>
        _dialogService.InfoAsync(
            "「名刺の表と裏を撮った写真」では、1人分の表と裏の写真を2枚だけ選んでください"
            + (count > 0 ? $"（今は{count}枚選ばれています）。" : "。")
            + "\n\n何人分もの名刺の表と裏を取り込むときは、スマホアプリ「えにしモバイル」で撮ってください。"
            + "撮影画面の上の［両面］に切り替えると、表と裏が1人分ずつ組になって、パソコンのえにしに届きます。"
            + "\n\n片面だけの名刺の写真は、「何枚もの名刺を1枚に写した写真」でまとめて取り込めます。",
            "表と裏の写真は1人分ずつ");

    /// <summary>
    /// The same reading lock as CanNext, plus no step below 1.
    /// </summary>
    private bool CanBack()
    {
        if (IsAnalyzing) return false;
        if (CurrentStep <= 1) return false;
        return true;
    }

    /// <summary>
    /// Steps 1, 2, 6 and 7 only move forward after their checks. On step 8 nothing happens, because
    /// CurrentStep &lt; TotalSteps is false there. Registration on the review path is a separate
    /// command, ConfirmImport.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanNext))]
    private async Task Next()
    {
        if (CurrentStep == 1 && IsMobileInboxSelected)
            return; // nothing to confirm on this step; CanNext already keeps the button disabled

        // Checked on leaving step 2 as well as at selection, because SelectFiles ignores an empty
        // pick; with no photos chosen, the count 0 is refused here.
        if (CurrentStep == 2 && IsFrontBackPhotoCountWrong(SelectedFilePaths.Count))
        {
            await ShowFrontBackPhotoCountMessageAsync(SelectedFilePaths.Count);
            return;
        }

        // The card-by-card kinds skip the review steps: they go from step 3 straight into a
        // reading on step 4, and steps 5 to 7 are never reached.
        if (CurrentStep == 3 && RegistersWhileReading)
        {
            // 読み取ったそばから登録する取り込みは、読み取りと登録を並行して進める。
            CurrentStep = 4;
            await RunAnalysisAsync();
            return;
        }

        // Only the review path arrives on step 4 through Next.
        if (CurrentStep == 4)
        {
            // The first press reads; once the reading is done the next one moves on.
            if (!_analysisCompleted) await RunAnalysisAsync();
            else CurrentStep = 5;
        }
        else if (CurrentStep == 5)
        {
            // With nothing read or nothing selected, the press does nothing and the wizard stays
            // on step 5.
            if (ExtractedCustomers.Count == 0) return;
            if (!ExtractedCustomers.Any(e => e.IsSelected)) return;
            SaveDraft(); // keep the result of a reading that is quite expensive to repeat
            // The draft is saved before the duplicate lookups, so rows edited on step 5 are kept
            // even if a lookup throws.
            await RunDuplicateCheckAsync();
            CurrentStep++;
        }
        else if (CurrentStep < TotalSteps)
        {
            // Steps 1→2, 2→3 (review path), 6→7 and 7→8 simply advance.
            CurrentStep++;
        }
    }

    /// <summary>
    /// Internal steps; the user sees fewer, through DisplayStep and DisplayTotalSteps.
    /// </summary>
    public const int TotalSteps = 8;
    public bool IsLastStep => CurrentStep >= TotalSteps;
    /// <summary>
    /// True on step 8 until registration has finished.
    /// </summary>
    public bool ShowLastStepActions => IsLastStep && !ImportCompleted;

    /// <summary>"STEP 1/5" style indicator — collapses the 8 internal steps into the 5 the user sees.</summary>
    public int DisplayStep => CurrentStep switch
    {
        1 or 2      => 1, // 読み取り方針 · ファイル選択
        3           => 2,
        4           => 3, // 読み取り — 完了と登録は同時
        5 or 6 or 7 => 4, // 内容確認 · 重複確認 · まとめる設定
        8           => 5, // 完了
        _           => 1,
    };
    /// <summary>
    /// The card-by-card path shows only choose, event and segment, then reading, so step 4 appears
    /// as 3/3. On the review path, step 6 appears as 4/5.
    /// </summary>
    public int DisplayTotalSteps => RegistersWhileReading ? 3 : 5;
    /// <summary>
    /// Drives CanNext and the status refresh in OnSelectedImportTypeChanged.
    /// </summary>
    public bool IsMobileInboxSelected => SelectedImportType == ImportType.MobileInbox;

    /// <summary>
    /// The kinds whose import registers each card as it is read (取り込みは、読み取りと登録を並行して進める).
    /// The other kinds are reviewed, matched against what is already there, and only then registered.
    /// </summary>
    public bool RegistersWhileReading =>
        SelectedImportType is ImportType.BusinessCard or ImportType.PhoneCardFrontBack
            or ImportType.PhoneCardsBulk or ImportType.PersonalSheet;

    /// <summary>
    /// Empty on the review path, where nothing is registered until ConfirmImport.
    /// </summary>
    public string RegisteredProgressText => RegistersWhileReading
        ? $"（登録済み {CreatedCount + LinkedCount} 件）"
        : string.Empty;
    /// <summary>
    /// True only after a card-by-card reading has ended.
    /// </summary>
    public bool ShowInstantCompletion => ImportCompleted && RegistersWhileReading;
    /// <summary>
    /// On the card-by-card path the button on step 3 starts the reading itself, so its text says
    /// so.
    /// </summary>
    public string NextButtonText => CurrentStep switch
    {
        3 when RegistersWhileReading => "読み取りを開始 →",
        _ => "次へ →",
    };

    /// <summary>
    /// Steps 5 to 7 share the "④" title, matching DisplayStep's mapping of all three to 4.
    /// </summary>
    public string DisplayStepTitle => CurrentStep switch
    {
        1 => "① 名刺を選ぶ",
        2 => "① 名刺を選ぶ — ファイルを選択",
        3 => "② イベント・分類を選ぶ",
        4 => RegistersWhileReading ? "③ 読み取り・登録" : "③ 読み取り中",
        5 => "④ 確認・修正 — 読み取った名刺",
        6 => "④ 確認・修正 — 登録済みの確認",
        7 => "④ 確認・修正 — まとめる設定",
        8 => "⑤ 完了",
        _ => "",
    };

    // ---------------------------------------------------------------
    // Step 1 → 2
    // ---------------------------------------------------------------

    /// <summary>Shows whether the phone connection is working, for the mobile-inbox choice.</summary>
    internal async Task RefreshMobileInboxStatusAsync()
    {
        // A missing setting is passed as an empty path; the describer decides the text for that.
        var inboxPath = _settingsService.Get("mobile_inbox_path") ?? string.Empty;
        var status = await _mobileInboxStatus.DescribeAsync(inboxPath, default);
        // Replaces the placeholder once the check returns.
        MobileInboxStatusText = status.Text;
    }

    /// <summary>
    /// The check is started without awaiting it, so the selection is not held up while the
    /// connection is checked.
    /// </summary>
    partial void OnSelectedImportTypeChanged(ImportType value)
    {
        if (value == ImportType.MobileInbox)
            _ = RefreshMobileInboxStatusAsync();
    }

    /// <summary>Opens the scan settings.</summary>
    [RelayCommand]
    private void OpenScanSettings() => _navigationService.NavigateToScanSettings();

    /// <summary>Opens the phone app's Play Store page.</summary>
    [RelayCommand]
    private void OpenMobileAppStore() => Process.Start(new ProcessStartInfo(
        "https://play.google.com/store/apps/details?id=com.valvaren.enishi_mobile")
    {
        UseShellExecute = true,
    });

    /// <summary>
    /// Also disabled while reading, through CanBack.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanBack))]
    private void Back()
    {
        // Moves back one internal step; nothing selected or read is cleared.
        if (CurrentStep > 1) CurrentStep--;
    }

    // ---------------------------------------------------------------
    // Step 2: File selection
    // ---------------------------------------------------------------

    [RelayCommand]
    private async Task SelectFiles()
    {
        // The filter list follows the import kind, and the first filter is the default. For
        // example, a participant list offers PDFs first, then images and CSV.
        IReadOnlyList<FileFilter> filters = SelectedImportType switch
        {
            ImportType.ContactsCsv or ImportType.HubSpotCsv =>
                [new FileFilter("CSVファイル", "csv")],
            ImportType.ParticipantList =>
                [new FileFilter("PDFファイル", "pdf"),
                 new FileFilter("画像・CSVファイル", "jpg", "jpeg", "png", "csv")],
            ImportType.PhoneCardFrontBack =>
                [new FileFilter("画像ファイル", "jpg", "jpeg", "png", "gif", "webp")],
            ImportType.PhoneCardsBulk =>
                [new FileFilter("画像ファイル", "jpg", "jpeg", "png", "gif", "webp"),
                 new FileFilter("PDFファイル", "pdf")],
            _ => // BusinessCard(何枚もの名刺) · MobileInbox · PersonalSheet
                [new FileFilter("PDFファイル", "pdf"),
                 new FileFilter("画像ファイル", "jpg", "jpeg", "png", "gif", "webp")],
        };

        // The picker opens in the folder given by the scan folder resolver.
        var paths = await _filePicker.OpenFilesAsync("取り込むファイルを選択", filters, _scanFolderResolver.GetScanFolder());
        // An empty result, such as a cancelled picker, leaves the previous selection and reading
        // as they were.
        if (paths.Count > 0)
        {
            // A wrong count is refused before anything is replaced, so the earlier selection
            // stays.
            if (IsFrontBackPhotoCountWrong(paths.Count))
            {
                await ShowFrontBackPhotoCountMessageAsync(paths.Count);
                return;
            }

            SelectedFilePaths = new ObservableCollection<string>(paths);
            // New files need a new reading, and clearing _createdEventId lets the next
            // registration resolve its event again.
            _analysisCompleted = false;
            _createdEventId = null;
            AnalyzeStatusMessage = $"「次へ」を押すと、AIが自動で文字の読み取りを始めます。";
            AnalyzeErrors = new ObservableCollection<string>();
            // Rows from the previous files are dropped from the list; a draft saved earlier stays
            // on disk until a new reading starts.
            ExtractedCustomers = new ObservableCollection<ExtractedCustomerVm>();
        }
    }

    // ---------------------------------------------------------------
    // Step 3: Event & AI analysis
    // ---------------------------------------------------------------

    private async Task RunAnalysisAsync()
    {
        // Runs one reading from start to finish: reset, per-file reading, then the ending for the
        // chosen path. It is only reached through Next or OfferResumeAsync, and CanNext and
        // CanBack stay disabled while IsAnalyzing is true.
        IsAnalyzing          = true;
        _analysisCts         = new CancellationTokenSource();
        var ct               = _analysisCts.Token;
        // Starts at one per file or photo; AnalyzeMultiCardPdfAsync adds to it once it knows a
        // PDF's groups.
        AnalyzeTotal    = SelectedFilePaths.Count;
        AnalyzeProgress = 0;

        // A second reading starts from nothing — the page images of the previous one aren't
        // needed any more.
        if (_tempPageFiles.Count > 0)
        {
            // The previous run's page images are deleted only now, because rows and drafts from
            // that run pointed at them.
            _pdfPageRenderer.CleanupTemp(_tempPageFiles);
            _tempPageFiles.Clear();
        }

        // A new reading starts a new draft of its own.
        _draftStore?.Delete();
        // The old draft goes before anything is read. On the review path the ending writes a new
        // one if anything was read; otherwise the periodic saves in AddExtractedAsync do.
        _extractedSinceDraftSave = 0;
        ImportCompleted = false;

        // Fresh collections rather than Clear, so the change handlers re-hook the new instances.
        ExtractedCustomers = new ObservableCollection<ExtractedCustomerVm>();
        AnalyzeErrors      = new ObservableCollection<string>();
        AnalyzeStatusMessage = RegistersWhileReading
            ? "読み取り中…（1枚読み取るごとに、お客様として登録しています）"
            : "読み取り中…";
        CreatedCount = 0;
        LinkedCount  = 0;
        // Cleared so the social-account dialog at the end offers only this run's new customers.
        _createdInThisRun.Clear();

        if (RegistersWhileReading)
        {
            try
            {
                // Resolved once, before the first card, so every card registered in this run shares
                // one event and contact date.
                var (eventId, contactDate) = await ResolveImportTargetAsync();
                _instantEventId   = eventId;
                _instantContactDate = contactDate;

                // Worked out before the first card is read, so that files done in an earlier run
                // are skipped.
                await PrepareProgressAsync();
            }
            catch
            {
                IsAnalyzing = false;
                _analysisCts?.Dispose();
                _analysisCts = null;
                throw;
            }
        }

        // Front-and-back photos are read in pairs by their own loop, which does its own progress
        // counting and skipping.
        if (SelectedImportType == ImportType.PhoneCardFrontBack)
        {
            await AnalyzePhoneCardFrontBackAsync(ct);
        }
        else foreach (var filePath in SelectedFilePaths)
        {
            // Checked before each file, so a cancelled run stops between files.
            if (ct.IsCancellationRequested) break;

            var fileName = Path.GetFileName(filePath);
            // Reset per file; only AnalyzeMultiCardPdfAsync sets it, to take over the counting for
            // its file.
            _currentPdfCounted = false;

            // Finished already: carry the progress bar over and read nothing again.
            var fileProgress = ProgressFor(filePath);
            // On the review path _progress is null, so ProgressFor returns null and every file is
            // read.
            if (fileProgress?.IsFinished == true)
            {
                // A file finished in an earlier run still moves the bar, so the total is reached.
                AnalyzeProgress++;
                continue;
            }

            try
            {
                switch (SelectedImportType)
                {
                    case ImportType.BusinessCard:
                    // The bulk phone-photo kind is read exactly like the multi-card kind: PDFs
                    // page by page, images one call each.
                    case ImportType.PhoneCardsBulk:
                        // A PDF is read page by page; an image may hold several cards.
                        if (Path.GetExtension(filePath).ToLowerInvariant() is ".pdf")
                            await AnalyzeMultiCardPdfAsync(filePath, ct);
                        else
                            foreach (var r in await _cardScanService
                                .AnalyzeMultipleBusinessCardsAsync(filePath))
                            {
                                // One image may give several rows; each is added, and on the
                                // card-by-card path registered, before the next.
                                var vm = MapToVm(r);
                                vm.SourceFilePath = filePath;
                                await AddExtractedAsync(vm);
                            }
                        break;

                    case ImportType.PersonalSheet:
                        // A personal sheet gives one row per file; MapToVm also copies its needs
                        // and hobbies.
                        var ps = await _cardScanService.AnalyzePersonalSheetAsync(filePath);
                        var psVm = MapToVm(ps);
                        psVm.SourceFilePath = filePath;
                        await AddExtractedAsync(psVm);
                        break;

                    case ImportType.ParticipantList:
                        var ext = Path.GetExtension(filePath).ToLowerInvariant();
                        IList<ParticipantExtractResult> participants;
                        // A CSV list is read with an empty mapping dictionary; other extensions go
                        // to the image or PDF reader.
                        if (ext == ".csv")
                            participants = await _cardScanService.AnalyzeParticipantListCsvAsync(
                                filePath, new Dictionary<string, string>());
                        else
                            participants = await _cardScanService.AnalyzeParticipantListAsync(filePath);

                        // Participant results are copied field by field; null needs and hobbies
                        // become empty lists.
                        foreach (var r in participants)
                            await AddExtractedAsync(new ExtractedCustomerVm
                            {
                                LastName = r.LastName, FirstName = r.FirstName,
                                LastNameKana = r.LastNameKana, FirstNameKana = r.FirstNameKana,
                                Company = r.Company, Title = r.Title,
                                Emails = r.Email, Phones = r.Phone,
                                Needs = r.Needs ?? new List<string>(),
                                Hobbies = r.Hobbies ?? new List<string>(),
                                Address = r.Address, Prefecture = r.Prefecture, City = r.City,
                                IndustryTag = r.Industry,
                                IndustryCategoryLabel = r.IndustryCategory
                            });
                        break;

                    case ImportType.HubSpotCsv:
                        // CSV contacts carry region, LinkedIn and assignee, which the card readers
                        // do not provide.
                        var contacts = await _hubSpotCsvImportService.ParseAsync(filePath);
                        foreach (var c in contacts)
                            await AddExtractedAsync(new ExtractedCustomerVm
                            {
                                LastName = c.LastName, FirstName = c.FirstName,
                                Company = c.Company, Emails = c.Email, Phones = c.Phone,
                                Region = c.Region, SnsLinkedIn = c.LinkedIn,
                                AssignedTo = c.AssignedTo,
                            });
                        break;

                    case ImportType.ContactsCsv:
                        // The contacts CSV gives names, company, title, e-mail and phone only.
                        var contactRows = await _contactsCsvImportService.ParseAsync(filePath);
                        foreach (var row in contactRows)
                            await AddExtractedAsync(new ExtractedCustomerVm
                            {
                                LastName  = row.LastName,
                                FirstName = row.FirstName,
                                Company   = row.Company,
                                Title     = row.Title,
                                Emails    = row.Email,
                                Phones    = row.Phone,
                            });
                        break;
                }
            }
            catch (ScanLimitReachedException)
            {
                // Stop the whole run — continuing would just fail identically for every file.
                // The cards already read stay in the list for the user to confirm and import.
                await ShowScanLimitReachedMessageAsync();
                // Breaking here skips the ending's per-file count for this file, but the ending
                // below still runs, so rows read before the limit are saved or reported.
                break;
            }
            catch (Exception ex)
            {
                // Any other failure is recorded against the file name with its inner messages, and
                // the next file is read.
                AnalyzeErrors.Add($"{fileName}: {FlattenMessage(ex)}");
            }

            // Example: three files, one of them a PDF of four groups, give a total of 3 + 3 = 6.
            // The PDF moves the bar four times from inside its own reader, and the other two files
            // move it once each here.
            if (!_currentPdfCounted)
            {
                // A PDF counts itself per page; every other type counts once, here —
                // including the PDF that failed outright.
                AnalyzeProgress++;
                // A file that failed is marked finished as well, so a resumed reading does not try
                // it again.
                MarkFinished(fileProgress);
            }
        }

        // Clearing IsAnalyzing re-enables Next and Back through its attributes.
        IsAnalyzing                 = false;
        _analysisCompleted = true;
        // The token read below stays usable after the source is disposed, so whether the run was
        // cancelled can still be checked.
        _analysisCts.Dispose();
        _analysisCts = null;

        if (RegistersWhileReading)
        {
            // The card-by-card path ends with its own report and never reaches the review path's
            // draft save or messages.
            await CompleteInstantRegistrationAsync(ct.IsCancellationRequested);
            return;
        }

        // Provisional: whatever was read is saved until the user confirms the list. A
        // reading that returned nothing leaves whatever draft was saved before untouched.
        if (ExtractedCustomers.Count > 0)
            SaveDraft();

        // Read after the draft save; errors count failed files or groups, not rows.
        int foundCount = ExtractedCustomers.Count;
        int errorCount = AnalyzeErrors.Count;

        // Cancellation wins over the error counts; after that, the message depends on whether
        // anything was read despite errors. Three rows and one error, for example, give the mixed
        // message.
        if (ct.IsCancellationRequested)
        {
            AnalyzeStatusMessage = $"読み取りを中断しました。ここまでに{foundCount}件を読み取りました。「次へ」で内容を確認してください。";
        }
        else if (errorCount == 0)
        {
            AnalyzeStatusMessage = $"読み取りが完了しました。{foundCount}件のデータを読み取りました。「次へ」で内容を確認してください。";
        }
        else if (foundCount > 0)
        {
            AnalyzeStatusMessage = $"読み取りが完了しました。{foundCount}件成功、{errorCount}件はうまく読み取れませんでした。"
                                 + $"下のエラー内容を確認のうえ、「次へ」で進めます。";
        }
        else
        {
            AnalyzeStatusMessage = $"読み取りは終わりましたが、データを読み取れませんでした。下のエラー内容を確認してください。";
        }
    }

    /// <summary>
    /// Looks up, for each selected card, the existing customers that may be the same person.
    /// </summary>
    private async Task RunDuplicateCheckAsync()
    {
        // Rebuilt on every pass through step 5, so edits to the rows are looked up afresh.
        DuplicateChecks   = new ObservableCollection<DuplicateCheckVm>();
        SelectAllNewCustomers = true; // default: all are new customers

        // The next registration resolves its event afresh, unless rows were already registered to it.
        if (!ExtractedCustomers.Any(e => e.IsImported))
            _createdEventId = null;

        foreach (var extracted in ExtractedCustomers.Where(e => e.IsSelected && !e.IsImported))
        {
            // Emails is one comma-separated string; "a, , b" becomes two entries, with blanks and
            // spaces removed.
            var emails = extracted.Emails
                .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

            // Candidates are turned into list items for the step 6 picker; the service decides
            // which customers qualify.
            var candidates = (await _customerService.GetDuplicateCandidatesAsync(
                    extracted.LastName, extracted.FirstName, extracted.Company, emails))
                .Select(c => new CustomerListItemVm
                {
                    Id        = c.Id,
                    LastName  = c.LastName,
                    FirstName = c.FirstName,
                    Company   = c.Company,
                    Title     = c.Title,
                })
                .ToList();

            // A row with no candidates defaults to a new customer; one with candidates defaults to
            // the existing one.
            var duplicateCheck = new DuplicateCheckVm
            {
                Extracted          = extracted,
                Candidates         = candidates,
                IsNewCustomer    = candidates.Count == 0, // Default: if no candidates, assume new
            };

            if (candidates.Count > 0)
            {
                // The service's first candidate is preselected, so the default for a match is to
                // add the card to that customer.
                duplicateCheck.SelectedCandidate = candidates[0];
            }

            DuplicateChecks.Add(duplicateCheck);
        }

        // The command's availability depends on DuplicateChecks, which has just been replaced.
        ConfirmImportCommand.NotifyCanExecuteChanged();
    }

    // ---------------------------------------------------------------
    // Step 4: Confirm extracted data
    // ---------------------------------------------------------------

    private bool CanConfirmImport()
        => DuplicateChecks.Any(c => !c.IsImported);

    /// <summary>
    /// Available while any check is still unhandled, so after a failure the user can press it again
    /// and the loop resumes at the first unhandled check.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanConfirmImport))]
    private async Task ConfirmImport()
    {
        IsBusy               = true;
        ImportCompleted = false;
        ImportStatusMessage  = "登録中…";

        try
        {
            // Reuses _createdEventId when an earlier attempt already created the new event, so a
            // retry does not create a second one.
            var (eventId, contactDate) = await ResolveImportTargetAsync();

            var imported      = 0;
            var sinceDraftSave = 0;
            foreach (var check in DuplicateChecks)
            {
                // Checks handled by an earlier press are skipped, which is what makes a retry
                // resume.
                if (check.IsImported)
                    continue;

                // A card meant for an existing customer with none chosen is passed over.
                if (check.IsNewCustomer || check.SelectedExistingId is not null)
                {
                    // Existing customer when one was chosen and the check is not marked new,
                    // otherwise a new one; BuildRequest makes that choice.
                    await _cardImportService.ImportAsync(
                        BuildRequest(check, eventId, contactDate)
                    );
                    imported++;
                }

                // Each card is marked the moment it is handled, so a crash or a closed app
                // keeps the ones already done.
                check.IsImported         = true;
                // Set on the row as well, so ToDraftItem records it and a restored draft leaves
                // the row out.
                check.Extracted.IsImported = true;

                // A card passed over also counts here, since its handled flag is worth keeping
                // too.
                if (++sinceDraftSave >= DraftSaveEveryImported)
                {
                    sinceDraftSave = 0;
                    SaveDraft();
                }
            }
            
            // Reports only the cards actually sent to ImportAsync, not the ones passed over.
            ImportStatusMessage = $"{imported}件を登録しました。";
            ImportCompleted = true;
            // Every check has been handled, so the draft has nothing left to restore.
            _draftStore?.Delete();

            // Offer to open the social accounts of the people just added, only for the cards
            // that were new customers.
            if (imported > 0)
            {
                // Offered only if at least one card was registered; the rows come from checks
                // still marked as new customers.
                await ShowSnsFollowDialogAsync(
                    DuplicateChecks
                        .Where(c => c.IsNewCustomer)
                        .Select(c => c.Extracted));
            }
        }
        catch (Exception ex)
        {
            // The inner exceptions often carry the actual cause.
            var message = ex.Message;
            // Joins the whole inner-exception chain into one status line, for example "outer →
            // inner".
            for (var inner = ex.InnerException; inner is not null; inner = inner.InnerException)
                message += "\n→ " + inner.Message;

            ImportStatusMessage = $"エラー: {message}";

            // What was selected is already in hand, so losing it to an error would just mean
            // reading the same photos over again.
            SaveDraft();
        }
        finally
        {
            // Clears IsBusy in every case, so ConfirmLeaveAsync stops blocking, and re-evaluates
            // the command for a retry.
            IsBusy = false;
            ConfirmImportCommand.NotifyCanExecuteChanged();
        }
    }

    /// <summary>
    /// Shows the social accounts captured during the scan and, on the user's consent, opens
    /// each one in the default browser.
    /// </summary>
    private async Task ShowSnsFollowDialogAsync(IEnumerable<ExtractedCustomerVm> newCustomers)
    {
        // Only accounts that BuildSnsFollowUrl turns into an openable http or https link are
        // shown; if none are left, no dialog appears.
        var links = newCustomers.SelectMany(GetFollowTargets).Where(i => !string.IsNullOrEmpty(BuildSnsFollowUrl(i.Kind, i.HandleOrUrl))).ToList();
        if (links.Count == 0)
            return;

        var dialogVm = new SnsFollowViewModel(links);
        // Only an explicit true opens anything; a cancelled or closed dialog returns here.
        var result = await _childWindowService.ShowDialogAsync(dialogVm);
        if (result != true)
            return;
        
        foreach (var item in dialogVm.SelectedItems)
        {
            // The URL is rebuilt from each chosen item and checked again before the shell is asked
            // to open it.
            var url = BuildSnsFollowUrl(item.Kind, item.HandleOrUrl);
            if (!string.IsNullOrEmpty(url))
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
    }

    /// <summary>
    /// Whether a social-account link is safe to hand to the operating system to open.
    /// HTTP and HTTPS only — <c>javascript:</c>, <c>file:</c>, <c>search-ms:</c> and the like
    /// must not be launchable from OCR or CSV data (CWE-601).
    /// </summary>
    internal static bool IsLaunchableUrl(string url) =>
        Uri.TryCreate(url, UriKind.Absolute, out var parsed) &&
        (parsed.Scheme == Uri.UriSchemeHttp || parsed.Scheme == Uri.UriSchemeHttps);

    /// <summary>
    /// Yields lazily, one item per non-empty account; the name falls back to an empty string when
    /// neither name part is set.
    /// </summary>
    private static IEnumerable<SnsFollowItemVm> GetFollowTargets(ExtractedCustomerVm vm)
    {
        var name = $"{vm.LastName} {vm.FirstName}".Trim();
        // The six fixed account fields are listed in a set order, so they appear before any
        // additional accounts.
        var knownAccounts = new (SnsKind Kind, string HandleOrUrl)[]
        {
            (SnsKind.Facebook, vm.SnsFacebook),
            (SnsKind.Instagram, vm.SnsInstagram),
            (SnsKind.LinkedIn, vm.SnsLinkedIn),
            (SnsKind.Line, vm.SnsLine),
            (SnsKind.Twitter, vm.SnsTwitter),
            (SnsKind.YouTube, vm.SnsYouTube),
        };
        foreach (var (kind, handle) in knownAccounts)
        {
            if (!string.IsNullOrEmpty(handle))
                yield return new SnsFollowItemVm { CustomerName = name, Kind = kind, HandleOrUrl = handle };
        }
        // Additional accounts carry their own kind; empty handles are skipped just like the fixed
        // ones.
        foreach (var extra in vm.AdditionalSns)
        {
            if (!string.IsNullOrEmpty(extra.HandleOrUrl))
                yield return new SnsFollowItemVm { CustomerName = name, Kind = extra.Kind, HandleOrUrl = extra.HandleOrUrl };
        }
    }

    /// <summary>
    /// Turns a captured handle or URL into a link to the account itself, or returns "" when the
    /// captured value is not safe to open. A full URL is used as it is; a bare handle is joined to
    /// the platform's public profile address.
    /// </summary>
    internal static string BuildSnsFollowUrl(SnsKind kind, string handleOrUrl)
    {
        // Surrounding whitespace is dropped first, so a value of spaces only gives "".
        var trimmed = handleOrUrl.Trim();
        if (trimmed.Length == 0)
            return "";

        // Captured from the card's QR code or hyperlink, where OCR hands over the full address.
        if (Uri.IsWellFormedUriString(trimmed, UriKind.Absolute) || Uri.TryCreate(trimmed, UriKind.Absolute, out _))
            return IsLaunchableUrl(trimmed) ? trimmed : "";

        // "//host" is a scheme-less URL, not a handle (CWE-601).
        if (trimmed.StartsWith("//", StringComparison.Ordinal))
            return "";

        // A bare handle is added to the platform's profile address; a leading @ is dropped for the
        // kinds that strip it. For the messaging app, a handle starting with @ and a plain ID use
        // different path forms.
        var url = kind switch
        {
            SnsKind.Facebook => $"https://www.facebook.com/{trimmed}",
            SnsKind.Instagram => $"https://www.instagram.com/{trimmed.TrimStart('@')}",
            SnsKind.LinkedIn => $"https://www.linkedin.com/in/{trimmed}",
            SnsKind.Twitter => $"https://x.com/{trimmed.TrimStart('@')}",
            SnsKind.YouTube => $"https://www.youtube.com/@{trimmed.TrimStart('@')}",
            SnsKind.Line => trimmed.StartsWith('@') ? $"https://line.me/R/ti/p/{trimmed}" : $"https://line.me/ti/p/~{trimmed}",
            _ => "",
        };
        // The built address is checked once more, so a handle containing characters that break the
        // URL gives "".
        return IsLaunchableUrl(url) ? url : "";
    }

    /// <summary>
    /// A check marked as new drops any selected existing Id, so the card creates a customer even if
    /// a candidate was picked.
    /// </summary>
    private CardImportRequest BuildRequest(DuplicateCheckVm check, int? eventId, DateTime contactDate)
        => BuildRequest(check.Extracted, check.IsNewCustomer ? null : check.SelectedExistingId,
            eventId, contactDate);

    /// <summary>
    /// Both paths build requests here. The card's source file is the front image, and its Box is
    /// passed as the front region.
    /// </summary>
    private CardImportRequest BuildRequest(
        ExtractedCustomerVm extracted, int? existingCustomerId, int? eventId, DateTime contactDate) => new()
    {
        Customer               = MapToDraft(extracted),
        ExistingCustomerId     = existingCustomerId,
        FrontImagePath         = extracted.SourceFilePath,
        FrontBox               = extracted.Box,
        BackImagePath          = extracted.BackImagePath,
        IndustryTag            = extracted.IndustryTag,
        IndustryCategoryLabel  = extracted.IndustryCategoryLabel,
        Needs                  = extracted.Needs,
        Hobbies                = extracted.Hobbies,
        EventId                = eventId,
        ContactDate            = contactDate,
    };

    /// <summary>
    /// The segment is taken from the wizard, not the row, so every card in one import gets the same
    /// one; the "none" choice becomes an empty segment.
    /// </summary>
    private CustomerDraft MapToDraft(ExtractedCustomerVm vm) => new()
    {
        LastName       = vm.LastName,
        FirstName      = vm.FirstName,
        LastNameKana   = vm.LastNameKana,
        FirstNameKana  = vm.FirstNameKana,
        Company        = vm.Company,
        Title          = vm.Title,
        Address        = vm.Address,
        Prefecture     = vm.Prefecture,
        City           = vm.City,
        WebUrl         = vm.WebUrl,
        Region         = vm.Region,
        AssignedTo     = vm.AssignedTo,
        // Applied to every imported row; editable in the grid afterwards.
        Segment        = ImportSegment == NoSegmentOption ? string.Empty : SegmentDisplay.Normalize(ImportSegment),
        Emails         = vm.Emails,
        Phones         = vm.Phones,
        SnsLine        = vm.SnsLine,
        SnsFacebook    = vm.SnsFacebook,
        SnsInstagram   = vm.SnsInstagram,
        SnsYouTube     = vm.SnsYouTube,
        SnsTwitter     = vm.SnsTwitter,
        SnsLinkedIn    = vm.SnsLinkedIn,
        SnsOthers      = vm.SnsOthers,
        AdditionalSns  = vm.AdditionalSns,
    };

    private async Task AnalyzePhoneCardFrontBackAsync(CancellationToken ct)
    {
        // A copy, so the loop is not affected by SelectedFilePaths being replaced while it awaits.
        var files = SelectedFilePaths.ToList();
        // Files are taken two at a time as front then back. An odd one at the end is read as a
        // front with no back.
        for (var i = 0; i < files.Count; i += FrontBackPhotoCount)
        {
            if (ct.IsCancellationRequested) break;

            var frontPath  = files[i];
            var hasBack    = i + 1 < files.Count;
            // The pair only counts as done when both of its photos are.
            var frontProgress = ProgressFor(frontPath);
            var backProgress  = hasBack ? ProgressFor(files[i + 1]) : null;
            // A pair is skipped only when both photos are finished, and a lone front only when it
            // is. If one side is unfinished, the whole pair is read again.
            if (frontProgress?.IsFinished == true && (!hasBack || backProgress?.IsFinished == true))
            {
                // A pair advances the bar by 2 and a lone front by 1, capped at the total. With a
                // total of 3, the pair gives 2 and the lone front gives 3.
                AnalyzeProgress = Math.Min(AnalyzeProgress + (hasBack ? FrontBackPhotoCount : 1), AnalyzeTotal);
                continue; // registered with the card they belong to
            }

            // Names both photos in any error, so the user knows which pair failed.
            var fileName  = hasBack
                ? $"{Path.GetFileName(frontPath)} / {Path.GetFileName(files[i + 1])}"
                : Path.GetFileName(frontPath);

            try
            {
                // Any rows are added, and on the card-by-card path registered, inside this call.
                await AnalyzeFrontBackAsync(frontPath, hasBack ? files[i + 1] : null);
            }
            catch (ScanLimitReachedException)
            {
                await ShowScanLimitReachedMessageAsync();
                break;
            }
            catch (Exception ex)
            {
                AnalyzeErrors.Add($"{fileName}: {FlattenMessage(ex)}");
            }
            // Counted after a failure too, so a broken pair does not stall the bar.
            AnalyzeProgress = Math.Min(AnalyzeProgress + (hasBack ? FrontBackPhotoCount : 1), AnalyzeTotal);

            // Both sides are marked once the pair has been tried, whether it succeeded or not.
            MarkFinished(frontProgress);
            MarkFinished(backProgress);
        }
    }

    /// <summary>
    /// Shown once per run, by whichever loop caught the limit, before that loop stops.
    /// </summary>
    private Task ShowScanLimitReachedMessageAsync() =>
        _dialogService.InfoAsync(
            "今月の読み取り上限に達しました。\n\n"
            + "・翌月になると自動で上限がリセットされます\n"
            + "・プランをアップグレードすると、より多くの読み取りをご利用いただけます\n"
            + "・自前のAPIキー（BYOK）を設定画面で登録すると、上限なしでご利用いただけます\n\n"
            + "いずれかの方法で引き続きご利用いただけます。",
            "読み取り上限のご案内");

    /// <summary>
    /// Rasterizes a PDF — each page gets its own image — and reads the page images the way
    /// ordinary photo files are read, one group of pages at a time.
    /// </summary>
    private async Task AnalyzeMultiCardPdfAsync(string pdfPath, CancellationToken ct)
    {
        // Each page becomes one image file; its path is indexed by page number in the groups
        // below.
        var pagePaths = await _pdfPageRenderer.RasterizePagesAsync(pdfPath);
        // Recorded at once, so a draft saved during this PDF still refers to its images and they
        // can be deleted later.
        _tempPageFiles.AddRange(pagePaths);

        // The split into groups depends on PdfCardMode; in the front/back mode a group also names
        // a back page.
        var groups = PdfCardGrouping.Plan(pagePaths.Count, PdfCardMode);

        // The bar counts each group of a PDF, so the total grows by the groups beyond the one
        // the file was already counted as.
        AnalyzeTotal += groups.Count - 1;

        // The progress file's own entry for this PDF — its page count is known only after the render.
        var pdfName = Path.GetFileName(pdfPath);
        // From here on this reader does the PDF's counting, so the outer loop does not count the
        // file again.
        _currentPdfCounted = true;
        var fileProgress = ProgressFor(pdfPath);
        if (fileProgress is not null)
        {
            // The page count is saved at once, so the resume prompt can show "pages done out of
            // total".
            fileProgress.TotalPages = pagePaths.Count;
            SaveProgress();
        }

        foreach (var group in groups)
        {
            // A cancelled PDF returns without being marked finished, and the outer loop does not
            // count it, so a resume continues from CompletedPages.
            if (ct.IsCancellationRequested) return;

            // Finished in an earlier run: counted rather than read again.
            if (fileProgress is not null && group.FrontPage < fileProgress.CompletedPages)
            {
                // Groups before CompletedPages were read in an earlier run; they only move the
                // bar.
                AnalyzeProgress++;
                continue;
            }

            try
            {
                // Rows from this group are added, and on the card-by-card path registered, before
                // CompletedPages moves past it.
                await AnalyzePdfGroupAsync(pagePaths, group);
            }
            catch (ScanLimitReachedException)
            {
                // Passed on so RunAnalysisAsync's handler shows the limit message once and stops
                // the run.
                throw; // outer handler shows the limit message and stops the whole run
            }
            catch (Exception ex)
            {
                // The page number is shown 1-based, so group.FrontPage 0 reads as page 1.
                AnalyzeErrors.Add($"{pdfName}（{group.FrontPage + 1}ページ目）: {FlattenMessage(ex)}");
            }

            // A group that failed counts as done too: dwelling on the same broken page on the
            // next click would be worse than naming it and moving on.
            AnalyzeProgress++;

            if (fileProgress is not null)
            {
                // Example: a group with front page 2 and back page 3 sets CompletedPages to 4, so
                // a resume skips pages 0 to 3. A single-page group on page 2 sets 3.
                fileProgress.CompletedPages = (group.BackPage ?? group.FrontPage) + 1;
                SaveProgress();
            }
        }

        // Reached only when every group was tried or skipped.
        MarkFinished(fileProgress);
    }

    /// <summary>
    /// Reads one group of a rasterized PDF: the front and back pages of one card in the
    /// front/back mode, otherwise one page that may hold several cards.
    /// </summary>
    private async Task AnalyzePdfGroupAsync(IReadOnlyList<string> pagePaths, PdfCardGrouping.PageGroup group)
    {
        // In the front/back mode each group is read as one person; a group with no back page is
        // read as a lone front.
        if (PdfCardMode == PdfCardImportMode.FrontBackPair)
        {
            // Each group is the front and back of one card.
            await AnalyzeFrontBackAsync(pagePaths[group.FrontPage], group.BackPage is not null ? pagePaths[group.BackPage!.Value] : null);
            return;
        }
        // Otherwise the group's front page is read as an image that may hold several cards, and
        // each row points at that page image.
        foreach (var r in await _cardScanService.AnalyzeMultipleBusinessCardsAsync(pagePaths[group.FrontPage]))
        {
            var vm = MapToVm(r);
            vm.SourceFilePath = pagePaths[group.FrontPage];
            await AddExtractedAsync(vm);
        }
    }

    /// <summary>
    /// Reads one card from its front and, when there is one, its back image. When the two sides
    /// can't be taken as one person, each readable side is added as a card of its own.
    /// </summary>
    private async Task AnalyzeFrontBackAsync(string frontPath, string? backPath)
    {
        // With no back image the front is read alone and added whatever it holds; only the
        // two-sided path filters out empty results.
        if (backPath is null)
        {
            var result = await _cardScanService.AnalyzeBusinessCardAsync(frontPath);
            await AddWholeCardAsync(result, frontPath, null);
            return;
        }

        BusinessCardExtractResult? merged;
        try
        {
            // The service reads both sides together; it throws when they cannot be merged and
            // flags the result when they are different people.
            merged = await _cardScanService.AnalyzeBusinessCardBothSidesAsync(frontPath, backPath);
        }
        catch (BothSidesNotMergedException)
        {
            // The two sides could not be merged, so each is read on its own.
            await AddSingleIfCardAsync(frontPath);
            // Each side becomes a row only if it holds a name, company, e-mail or phone, so a
            // blank back does not add an empty card.
            await AddSingleIfCardAsync(backPath);
            return;
        }

        // The sides belong to different people: the front stands alone and the back is read
        // as a card of its own.
        if (merged is { NotSamePerson: true })
        {
            // The merged result is kept for the front alone, without a back image, and the back is
            // read again on its own.
            await AddWholeCardAsync(merged, frontPath, null);
            await AddSingleIfCardAsync(backPath);
            return;
        }

        // Same person: one row with both images attached.
        await AddWholeCardAsync(merged, frontPath, backPath);
    }

    private async Task AddSingleIfCardAsync(string path)
    {
        // Either the service or this check can reject an empty side; a null result adds nothing.
        var result = await _cardScanService.AnalyzeBusinessCardAsync(path);
        if (result != null && HasCardContent(result))
            await AddWholeCardAsync(result, path, null);
    }

    private async Task AddWholeCardAsync(BusinessCardExtractResult result, string frontPath, string? backPath)
    {
        var vm = MapToVm(result);
        vm.SourceFilePath = frontPath;
        // A whole-card row gets no Box, unlike the region MapToVm copies from the scan result.
        vm.Box            = null;
        vm.BackImagePath  = backPath;
        await AddExtractedAsync(vm);
    }

    /// <summary>
    /// True if any of name, company, a non-blank e-mail or a non-blank phone is present; a title or
    /// address alone does not count.
    /// </summary>
    private static bool HasCardContent(BusinessCardExtractResult r) =>
        !string.IsNullOrWhiteSpace(r.LastName) || !string.IsNullOrWhiteSpace(r.FirstName)
        || !string.IsNullOrWhiteSpace(r.Company) || (r.Emails?.Any(e => !string.IsNullOrWhiteSpace(e)) ?? false)
        || (r.Phones?.Any(p => !string.IsNullOrWhiteSpace(p)) ?? false);

    /// <summary>
    /// Joins the inner-exception chain into one message, for example "outer\n  → inner".
    /// </summary>
    private static string FlattenMessage(Exception ex)
    {
        var message = ex.Message;
        for (var inner = ex.InnerException; inner is not null; inner = inner.InnerException)
            message += "\n  → " + inner.Message;
        return message;
    }

    private ExtractedCustomerVm MapToVm(BusinessCardExtractResult r)
    {
        // Every missing field becomes an empty string or an empty list, so later code can Split
        // and Join without null checks. E-mails and phones are joined with ", " into one string.
        var vm = new ExtractedCustomerVm(_businessCardImageStore)
        {
            LastName      = r.LastName      ?? "",
            FirstName     = r.FirstName     ?? "",
            LastNameKana  = r.LastNameKana  ?? "",
            FirstNameKana = r.FirstNameKana ?? "",
            Company       = r.Company       ?? "",
            Title         = r.Title         ?? "",
            Emails        = string.Join(", ", r.Emails ?? []),
            Phones        = string.Join(", ", r.Phones ?? []),
            Address       = r.Address       ?? "",
            Prefecture    = r.Prefecture    ?? "",
            City          = r.City          ?? "",
            WebUrl        = r.Url           ?? "",
            IndustryTag          = r.Industry          ?? "",
            IndustryCategoryLabel = r.IndustryCategory  ?? "",
            SnsLine       = r.Sns?.Line      ?? "",
            SnsFacebook   = r.Sns?.Facebook  ?? "",
            SnsInstagram  = r.Sns?.Instagram ?? "",
            SnsYouTube    = r.Sns?.YouTube   ?? "",
            SnsTwitter    = r.Sns?.Twitter   ?? "",
            SnsLinkedIn   = r.Sns?.LinkedIn  ?? "",
            SnsOthers     = [.. r.Sns?.Others ?? []],
            AdditionalSns = r.Sns?.Additional ?? [],
            Box           = r.Box,
        };

        // These two come from the personal-sheet reading only.
        if (r is PersonalSheetExtractResult sheet)
        {
            // Other results leave Needs and Hobbies as the row's defaults.
            vm.Needs   = sheet.Needs   ?? [];
            vm.Hobbies = sheet.Hobbies ?? [];
        }

        return vm;
    }

    [RelayCommand]
    private async Task NavigateBack()
    {
        // Asks only when rows are waiting and registration has not finished; otherwise it goes
        // straight back.
        var pending = PendingCount;
        if (!ImportCompleted && pending > 0)
        {
            var discard = await _dialogService.ConfirmAsync(
                $"まだ登録していない名刺が {pending} 件あります。\n\n"
                + "この読み取り結果を捨てて一覧に戻りますか？\n"
                + "（捨てた名刺を登録するには、もう一度読み取り直す必要があります）",
                "読み取り結果を捨てる",
                DialogIcon.Warning);
            if (!discard)
                return;
        }

        // Reached whenever the user goes back, with or without pending rows: the draft and page
        // images are deleted, unlike in ConfirmLeaveAsync, which keeps them.
        DiscardDraft();
        _navigationService.NavigateBackToCustomerList();
    }

    /// <summary>Cards read that have not been registered yet.</summary>
    private int PendingCount => ExtractedCustomers.Count(e => !e.IsImported);

    /// <summary>
    /// Adds a reading to the list — and, for a kind that registers while it reads, registers it at
    /// once.
    /// </summary>
    private async Task AddExtractedAsync(ExtractedCustomerVm vm)
    {
        // Added to the list before registering, so a card that then fails to register is still
        // shown.
        ExtractedCustomers.Add(vm);

        if (RegistersWhileReading)
        {
            // The card-by-card path keeps its state in the progress store, so no draft is written
            // for it.
            await RegisterNowAsync(vm);
            return;
        }

        // Review path only: every fifth row rewrites the draft.
        if (++_extractedSinceDraftSave >= DraftSaveEveryExtracted)
        {
            _extractedSinceDraftSave = 0;
            SaveDraft();
        }
    }

    // ---------------------------------------------------------------
    // Draft (途中まで読み取った結果を覚えておく)
    // ---------------------------------------------------------------

    private void SaveDraft()
    {
        // Without a store there is nothing to save; a failed write is ignored below so the reading
        // goes on.
        if (_draftStore is null) return;

        try
        {
            // Rows already registered are saved too, with their flag, so the draft's PendingCount
            // and RestoreDraft can leave them out.
            _draftStore.Save(new ImportDraft
            {
                SavedAt                     = DateTime.Now,
                ImportType                  = SelectedImportType.ToString(),
                PdfCardMode                 = PdfCardMode.ToString(),
                EventId                     = SelectedEvent?.Id,
                IsCreatingNewEvent          = IsCreatingNewEvent,
                NewEventName                = NewEventName,
                NewEventDate                = NewEventDate,
                NewEventLocation            = NewEventLocation,
                CreatedEventId              = _createdEventId,
                ImportSegment               = ImportSegment,
                TempPageFiles               = [.. _tempPageFiles],
                Items                       = ExtractedCustomers.Select(ToDraftItem).ToList(),
            });
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // A draft that could not be written is not worth blocking the reading for.
        }
    }

    /// <summary>Deletes the draft and the page images it refers to, from disk.</summary>
    private void DiscardDraft()
    {
        // Page images go together with the draft, since its rows are their only users.
        if (_tempPageFiles.Count > 0)
        {
            _pdfPageRenderer.CleanupTemp(_tempPageFiles);
            _tempPageFiles.Clear();
        }
        // Called from NavigateBack; ConfirmImport deletes only the draft file, leaving the images.
        _draftStore?.Delete();
    }

    /// <summary>Shows the previous reading, if one was left behind, and carries it on on consent.</summary>
    private async Task OfferDraftRestoreAsync()
    {
        // Restoring is offered once, at InitializeAsync.
        var draft = _draftStore?.Load();
        if (draft is null) return;

        // Counts the draft rows not yet registered.
        var pending = draft.PendingCount;
        if (pending == 0)
        {
            // A draft whose rows are all registered is deleted without asking.
            _draftStore!.Delete(); // everything in it was already registered
            return;
        }

        // The time shown is the draft's SavedAt.
        var restore = await _dialogService.ConfirmAsync(
            $"前回読み取った名刺が {pending} 件、まだ登録されずに残っています"
                + $"（{draft.SavedAt:M月d日 H:mm} 保存）。\n\n"
                + "続きから確認して登録しますか？\n"
                + "「いいえ」を選ぶと、この読み取り結果は捨てられます。",
            "前回の読み取り結果",
            DialogIcon.Question);
        if (restore)
            RestoreDraft(draft);
        else
        {
            // A refused draft takes its page images with it; the images it listed are deleted
            // along with the file.
            _pdfPageRenderer.CleanupTemp(draft.TempPageFiles);
            _draftStore!.Delete();
        }
    }

    private void RestoreDraft(ImportDraft draft)
    {
        // A kind or mode that no longer parses leaves the current value.
        if (Enum.TryParse<ImportType>(draft.ImportType, out var type))
            SelectedImportType = type;
        if (Enum.TryParse<PdfCardImportMode>(draft.PdfCardMode, out var mode))
            PdfCardMode = mode;

        // An event already created by the earlier attempt is selected rather than created again.
        if (draft.CreatedEventId is int createdId &&
            AvailableEvents.FirstOrDefault(e => e.Id == createdId) is { } createdEvent)
        {
            IsCreatingNewEvent = false;
            SelectedEvent      = createdEvent;
        }
        else
        {
            IsCreatingNewEvent = draft.IsCreatingNewEvent;
            NewEventName       = draft.NewEventName;
            // A draft with no date falls back to today.
            NewEventDate       = draft.NewEventDate == default ? DateTime.Today : draft.NewEventDate;
            NewEventLocation   = draft.NewEventLocation;

            // An event that no longer exists comes back as no event.
            SelectedEvent = draft.EventId is int eventId
                ? AvailableEvents.FirstOrDefault(e => e.Id == eventId)
                : null;
        }

        // A segment that has since left the setting's list leaves the "none" choice in place.
        if (ImportSegmentOptions.Contains(draft.ImportSegment))
            ImportSegment = draft.ImportSegment;

        _tempPageFiles.Clear();
        // The restored rows point at these images, so they are kept until the next reading or
        // discard.
        _tempPageFiles.AddRange(draft.TempPageFiles);

        // Registered cards are left out.
        ExtractedCustomers = new ObservableCollection<ExtractedCustomerVm>(
            draft.Items.Where(i => !i.IsImported).Select(FromDraftItem));
        // Errors from the earlier reading were not saved, so the list starts empty.
        AnalyzeErrors      = new ObservableCollection<string>();
        // Marked as read, so Next on step 4 moves on instead of reading again.
        _analysisCompleted = true;
        AnalyzeStatusMessage = $"前回読み取った{ExtractedCustomers.Count}件を復元しました。「次へ」で内容を確認してください。";

        // Opens on the review step; _createdEventId is not restored here, and the duplicate check
        // clears it anyway.
        CurrentStep = 5;
    }

    /// <summary>
    /// Lists are copied with spreads, so later edits to the row do not change a draft item still in
    /// memory.
    /// </summary>
    private static ImportDraftItem ToDraftItem(ExtractedCustomerVm vm) => new()
    {
        IsImported            = vm.IsImported,
        IsSelected            = vm.IsSelected,
        SourceFilePath        = vm.SourceFilePath,
        BackImagePath         = vm.BackImagePath,
        Box                   = vm.Box,
        LastName              = vm.LastName,
        FirstName             = vm.FirstName,
        LastNameKana          = vm.LastNameKana,
        FirstNameKana         = vm.FirstNameKana,
        Company               = vm.Company,
        Title                 = vm.Title,
        Emails                = vm.Emails,
        Phones                = vm.Phones,
        Address               = vm.Address,
        Prefecture            = vm.Prefecture,
        City                  = vm.City,
        WebUrl                = vm.WebUrl,
        SnsLine               = vm.SnsLine,
        SnsFacebook           = vm.SnsFacebook,
        SnsInstagram          = vm.SnsInstagram,
        SnsYouTube            = vm.SnsYouTube,
        SnsTwitter            = vm.SnsTwitter,
        SnsLinkedIn           = vm.SnsLinkedIn,
        SnsOthers             = [.. vm.SnsOthers],
        AdditionalSns         = [.. vm.AdditionalSns],
        IndustryTag           = vm.IndustryTag,
        IndustryCategoryLabel = vm.IndustryCategoryLabel,
        Region                = vm.Region,
        AssignedTo            = vm.AssignedTo,
        Needs                 = [.. vm.Needs],
        Hobbies               = [.. vm.Hobbies],
    };

    /// <summary>
    /// Rebuilds a card from the draft. A photo that has gone from disk since the draft was saved
    /// is dropped from the card rather than failing its import later.
    /// </summary>
    private ExtractedCustomerVm FromDraftItem(ImportDraftItem item) => new(_businessCardImageStore)
    {
        IsSelected            = item.IsSelected,
        SourceFilePath        = File.Exists(item.SourceFilePath) ? item.SourceFilePath : null,
        BackImagePath         = File.Exists(item.BackImagePath) ? item.BackImagePath : null,
        Box                   = item.Box,
        LastName              = item.LastName,
        FirstName             = item.FirstName,
        LastNameKana          = item.LastNameKana,
        FirstNameKana         = item.FirstNameKana,
        Company               = item.Company,
        Title                 = item.Title,
        Emails                = item.Emails,
        Phones                = item.Phones,
        Address               = item.Address,
        Prefecture            = item.Prefecture,
        City                  = item.City,
        WebUrl                = item.WebUrl,
        SnsLine               = item.SnsLine,
        SnsFacebook           = item.SnsFacebook,
        SnsInstagram          = item.SnsInstagram,
        SnsYouTube            = item.SnsYouTube,
        SnsTwitter            = item.SnsTwitter,
        SnsLinkedIn           = item.SnsLinkedIn,
        SnsOthers             = [.. item.SnsOthers],
        AdditionalSns         = [.. item.AdditionalSns],
        IndustryTag           = item.IndustryTag,
        IndustryCategoryLabel = item.IndustryCategoryLabel,
        Region                = item.Region,
        AssignedTo            = item.AssignedTo,
        Needs                 = [.. item.Needs],
        Hobbies               = [.. item.Hobbies],
    };

    /// <summary>
    /// The event and contact date shared by every card this import registers — resolving
    /// <c>IsCreatingNewEvent</c> here keeps the two registration paths from each creating their own
    /// "new event" (and an empty event name from silently creating one per card).
    /// </summary>
    private async Task<(int? EventId, DateTime ContactDate)> ResolveImportTargetAsync()
    {
        // Both paths call this: ConfirmImport on every press, and RunAnalysisAsync once per
        // card-by-card reading.
        int? eventId = null;
        // A blank new-event name creates no event and leaves eventId null, but the contact date
        // below still comes from NewEventDate.
        if (IsCreatingNewEvent && !string.IsNullOrWhiteSpace(NewEventName))
        {
            // ??= creates the event only on the first call. Later calls reuse its Id until
            // SelectFiles or RunDuplicateCheckAsync clear _createdEventId.
            _createdEventId ??= (await _eventService.CreateEventAsync(new Event
            {
                Name      = NewEventName,
                EventDate = NewEventDate,
                Location  = NewEventLocation,
            })).Id;
            eventId = _createdEventId;
        }
        else if (SelectedEvent is not null)
        {
            eventId = SelectedEvent.Id;
        }

        // Example: with an existing event selected, its date is used; with no event, today's date.
        var contactDate = IsCreatingNewEvent
            ? NewEventDate
            : SelectedEvent?.EventDate ?? DateTime.Today;

        return (eventId, contactDate);
    }

    /// <summary>
    /// Registers one reading the moment it has been read, adding it to the customer it plainly
    /// belongs to or creating a new one. A card that can't be registered is listed among the
    /// errors and the run goes on.
    /// </summary>
    private async Task RegisterNowAsync(ExtractedCustomerVm vm)
    {
        try
        {
            // Looked up before each card, so a second card for the same person in one run joins
            // the customer the first one created.
            var existingId = await FindSameCustomerAsync(vm);

            var result = await _cardImportService.ImportAsync(
                BuildRequest(vm, existingId, _instantEventId, _instantContactDate));

            // Marked only after ImportAsync returns, so a failed card keeps IsImported false.
            vm.IsImported = true;
            // WasCreated false means the card was added to an existing customer and counted as
            // linked.
            if (result.WasCreated) { CreatedCount++; _createdInThisRun.Add(vm); }
            else LinkedCount++;
        }
        catch (Exception ex)
        {
            // Logged and skipped rather than aborting the run: the cards already registered are
            // safe, and the user can read that one card again after.
            var name = $"{vm.LastName} {vm.FirstName}".Trim();
            // The error is labelled with the name, or with the source file's name when the card
            // has no name.
            var label = name.Length > 0 ? name : Path.GetFileName(vm.SourceFilePath ?? "");
            AnalyzeErrors.Add($"{label}: 登録できませんでした — {FlattenMessage(ex)}");
        }
    }

    /// <summary>
    /// A customer the card plainly belongs to, or null: the first one holding one of the card's
    /// e-mail addresses, otherwise one with the same name at the same company. A card without a
    /// company or a name is not matched by name.
    /// </summary>
    internal async Task<int?> FindSameCustomerAsync(ExtractedCustomerVm vm)
    {
        // Uses the same comma splitting as the duplicate check, for example "a, b" gives two
        // addresses.
        var emails = vm.Emails.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (emails.Length > 0)
        {
            // An e-mail address already on a customer record marks the very same person.
            var byEmail = (await _customerService.GetDuplicateCandidatesAsync(
                    "", "", "", emails)).OrderBy(c => c.Id).FirstOrDefault();
            if (byEmail is not null) return byEmail.Id;
        }

        // Without a company or a name there is nothing safe to match on.
        var company = NormalizeForMatch(vm.Company);
        // Example: a card with no company, or with blank names, returns null here and creates a
        // new customer.
        if (company.Length == 0 || NormalizeForMatch(vm.LastName + vm.FirstName).Length == 0) return null;

        var byName = await _customerService.GetDuplicateCandidatesAsync(
            vm.LastName, vm.FirstName, "", Array.Empty<string>());
        // Companies are compared after removing spaces, so "A B" matches "AB". Among matches, the
        // lowest Id wins.
        return byName.Where(c => NormalizeForMatch(c.Company) == company).OrderBy(c => c.Id).FirstOrDefault()?.Id;
    }

    /// <summary>
    /// Ends a card-by-card reading: clears the page images, drops the progress file unless
    /// something is left to carry on, and reports what was registered.
    /// </summary>
    private async Task CompleteInstantRegistrationAsync(bool cancelled)
    {
        // Rows from a card-by-card run are registered already, so nothing needs the page images
        // any more.
        if (_tempPageFiles.Count > 0)
        {
            _pdfPageRenderer.CleanupTemp(_tempPageFiles);
            _tempPageFiles.Clear();
        }
        // The progress file is deleted only when nothing is left to resume; a cancelled run with
        // unread files keeps it.
        var leftover = _progress?.HasRemaining == true;
        if (_progress is not null && !leftover) _progressStore?.Delete();
        // Cleared so ProgressFor returns null until the next card-by-card reading prepares it
        // again.
        _progress = null;

        // Example: 3 created and 2 linked give "5 registered", with the split in parentheses.
        var total = CreatedCount + LinkedCount;
        var message = $"{total}件を登録しました"
            + $"（新しいお客様 {CreatedCount}件・登録済みのお客様に名刺を追加 {LinkedCount}件）。";
        // A cancelled run adds the guidance on how to carry on, which depends on whether the
        // progress store exists.
        if (cancelled)
            message = "読み取りを中断しました。" + message + "\n" + RemainingGuidance;
        if (AnalyzeErrors.Count > 0)
            message += $"\nうまく読み取れなかった・登録できなかった名刺が {AnalyzeErrors.Count}件あります。"
                     + "下のエラー内容をご確認ください。";

        AnalyzeStatusMessage = message;
        ImportCompleted      = true;

        // Skipped after cancellation, so the user is not asked about accounts mid-interruption.
        if (!cancelled && _createdInThisRun.Count > 0)
            await ShowSnsFollowDialogAsync(_createdInThisRun);
    }

    /// <summary>
    /// Without a progress store nothing records where the reading stopped, so the user is told to
    /// read the rest again.
    /// </summary>
    private string RemainingGuidance => _progressStore is not null
        ? "残りの名刺は、次に「名刺を読み取る」を開くと続きから読み取れます。"
        : "残りの名刺は、あとで読み取り直してください。";

    /// <summary>
    /// Works out what the files chosen now already have behind them, and prepares to save the
    /// reading's progress as it goes.
    /// </summary>
    /// <remarks>
    /// Everything happens before the first card is read, so that what <see cref="ProgressFor"/>
    /// finds points at the reading in progress and nothing else.
    /// </remarks>
    private async Task PrepareProgressAsync()
    {
        // Without a store _progress stays null and every file is read from its start.
        _progress = null;
        if (_progressStore is null) return;

        // Each file is recorded with its length and last write time, so a later run can tell
        // whether it is still the same file.
        var current = new ImportProgress
        {
            SavedAt        = DateTime.Now,
            ImportType     = SelectedImportType.ToString(),
            PdfCardMode    = PdfCardMode.ToString(),
            EventId        = _instantEventId,
            ImportSegment  = ImportSegment,
            Files          = SelectedFilePaths.Select(NewProgressFile).ToList(),
        };

        // A resumed reading carries its own progress; otherwise ask whether the files chosen now
        // were part of the last one.
        var previous = _resumeFrom ?? await AskResumeReselectedFilesAsync(current);
        // Cleared whatever happened, so a later reading in the same session asks again.
        _resumeFrom = null; // one run only — a second reading is a new one
        if (previous is not null)
        {
            foreach (var file in current.Files)
            {
                // A file counts as the same only if its path, length and write time all match; an
                // edited file starts from page 0.
                var done = previous.Files.FirstOrDefault(f => IsSameFile(f, file));
                if (done is null) continue;
                file.CompletedPages = done.CompletedPages;
                file.TotalPages     = done.TotalPages;
                file.IsFinished     = done.IsFinished;
            }
        }

        // Set before the first card is read, so ProgressFor finds only this run's entries.
        _progress = current;
        // Saved at once, so a crash before the first card still leaves a record of the chosen
        // files.
        SaveProgress(); // saved before the first card is read
    }

    /// <summary>
    /// When files chosen afresh were already partly registered by the previous reading, asks
    /// whether its progress should be carried on to them.
    /// </summary>
    private async Task<ImportProgress?> AskResumeReselectedFilesAsync(ImportProgress current)
    {
        // A stored record with nothing left is ignored here; OfferResumeAsync deletes it at the
        // next start.
        var stored = _progressStore!.Load();
        if (stored is null || !stored.HasRemaining) return null;

        // Only the files picked again matter; the rest of the stored progress belongs to files
        // this reading doesn't read.
        var relevant = stored.Files
            .Where(f => (f.IsFinished || f.CompletedPages > 0)
                        && current.Files.Any(c => IsSameFile(f, c)))
            .ToList();
        // Files that were chosen again but never started give no prompt.
        if (relevant.Count == 0) return null;

        var resume = await _dialogService.ConfirmAsync(
            "選んだファイルは、前回途中まで登録済みです。\n\n"
                + DescribeProgress(relevant)
                + "\n\n登録済みのところは飛ばして、続きから読み取りますか？\n"
                + "「いいえ」を選ぶと最初から読み取るため、同じ方が重ねて登録されることがあります。",
            "読み取りの続き",
            DialogIcon.Question);
        // Returns the whole stored record; PrepareProgressAsync copies only the entries that match
        // this run's files.
        return resume ? stored : null;
    }

    /// <summary>
    /// Offers to carry an interrupted reading on — only while the files it pointed at are still
    /// unchanged where they were.
    /// </summary>
    private async Task OfferResumeAsync()
    {
        // Checked once, at InitializeAsync, after the draft offer.
        var stored = _progressStore?.Load();
        if (stored is null) return;

        // Only unfinished files still unchanged on disk can be resumed; a moved or edited file
        // drops out.
        var resumable = stored.Files
            .Where(f => !f.IsFinished && IsUnchanged(f))
            .ToList();
        // Nothing left, or nothing resumable: the record is deleted without asking.
        if (!stored.HasRemaining || resumable.Count == 0)
        {
            _progressStore!.Delete();
            return;
        }

        if (!await _dialogService.ConfirmAsync(
                "前回の名刺の読み取りが、途中で止まっています。\n\n"
                    + DescribeProgress(resumable)
                    + "\n\n続きから読み取りますか？\n"
                    + "「いいえ」を選ぶと、続きは読み取りません（登録済みのお客様はそのまま残ります）。",
                "読み取りの続き",
                DialogIcon.Question))
        {
            // Declining deletes the record; customers already registered stay.
            _progressStore!.Delete();
            return;
        }

        // The saved kind and mode are put back so RunAnalysisAsync reads the files the same way.
        if (Enum.TryParse<ImportType>(stored.ImportType, out var type))
            SelectedImportType = type;
        if (Enum.TryParse<PdfCardImportMode>(stored.PdfCardMode, out var mode))
            PdfCardMode = mode;

        // Resumes always use an existing event, so a new event is never created again; an event
        // that has since gone gives no event.
        IsCreatingNewEvent = false;
        SelectedEvent = stored.EventId is int eventId
            ? AvailableEvents.FirstOrDefault(e => e.Id == eventId)
            : null;
        if (ImportSegmentOptions.Contains(stored.ImportSegment))
            ImportSegment = stored.ImportSegment;

        // Only the resumable files are selected; finished ones are left out of the new run.
        SelectedFilePaths = new ObservableCollection<string>(resumable.Select(f => f.FilePath));
        // Handed to PrepareProgressAsync so the files' page counts are carried on without another
        // prompt.
        _resumeFrom = stored;
        CurrentStep = 4;
        // The reading starts straight away, still inside InitializeAsync.
        await RunAnalysisAsync();
    }

    private static string DescribeProgress(IEnumerable<ImportProgressFile> files)
    {
        // Materialised, because the count is needed after the first five are taken.
        var list = files.ToList();
        var lines = list.Take(5).Select(f =>
        {
            var name = Path.GetFileName(f.FilePath);
            // A finished file shows as done, whatever its page counts.
            if (f.IsFinished) return $"・{name}（読み取り済み）";
            // Pages are shown only when both counts are known; a file never started, or not a PDF,
            // shows as not yet read.
            return f.TotalPages is int total && f.CompletedPages > 0
                ? $"・{name}（{total}ページ中 {f.CompletedPages}ページまで登録済み）"
                : $"・{name}（まだ読み取っていません）";
        });
        var text = string.Join("\n", lines);
        // Example: seven files list five lines and "and 2 more".
        if (list.Count > 5) text += $"\n\u3000ほか {list.Count - 5} 件";
        return text;
    }

    // ---------------------------------------------------------------
    // Progress (途中まで読み取った結果を覚えておく)
    // ---------------------------------------------------------------

    private ImportProgressFile? ProgressFor(string path) =>
        _progress?.Files.FirstOrDefault(f => string.Equals(f.FilePath, path, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Saves only when the flag actually changes, so marking the same file twice writes once.
    /// </summary>
    private void MarkFinished(ImportProgressFile? file)
    {
        if (file is null || file.IsFinished) return;
        file.IsFinished = true;
        SaveProgress();
    }

    /// <summary>
    /// Updates SavedAt and writes the whole record each time, after every group, file or pair.
    /// </summary>
    private void SaveProgress()
    {
        if (_progress is null || _progressStore is null) return;
        try
        {
            _progress.SavedAt = DateTime.Now;
            _progressStore.Save(_progress);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Losing the progress file only costs the chance to carry an interrupted reading on; a
            // reading that failed to save it is still worth finishing.
        }
    }

    /// <summary>
    /// A missing file gets length -1, which IsSameFile never treats as a match.
    /// </summary>
    private static ImportProgressFile NewProgressFile(string path)
    {
        var info = new FileInfo(path);
        return new ImportProgressFile
        {
            FilePath       = path,
            Length         = info.Exists ? info.Length : -1,
            LastWriteTimeUtc = info.Exists ? info.LastWriteTimeUtc : default,
        };
    }

    /// <summary>
    /// Requiring a non-negative length means two records of a missing file never count as the same
    /// file.
    /// </summary>
    private static bool IsSameFile(ImportProgressFile a, ImportProgressFile b) =>
        string.Equals(a.FilePath, b.FilePath, StringComparison.OrdinalIgnoreCase) &&
        a.Length == b.Length && a.Length >= 0 && a.LastWriteTimeUtc == b.LastWriteTimeUtc;

    /// <summary>
    /// Compares the stored record with the file as it is on disk now.
    /// </summary>
    private static bool IsUnchanged(ImportProgressFile file) => IsSameFile(file, NewProgressFile(file.FilePath));

    /// <summary>Shows the customers this reading registered.</summary>
    [RelayCommand]
    private void ShowImportedCustomers() => _navigationService.NavigateToImportedCustomers(_instantEventId);

    /// <summary>
    /// Back to choosing files, with the reading's event and segment left as they were.
    /// </summary>
    [RelayCommand]
    private void ContinueReading()
    {
        // The event and segment stay as they were; only the files and results from the finished
        // reading are cleared.
        SelectedFilePaths  = new ObservableCollection<string>();
        ExtractedCustomers = new ObservableCollection<ExtractedCustomerVm>();
        AnalyzeErrors      = new ObservableCollection<string>();

        // A new event created by the finished reading is selected as an existing one, so the
        // next reading joins it rather than creating another.
        if (IsCreatingNewEvent && _createdEventId is int createdId)
        {
            var createdEvent = new EventVm
            {
                Id        = createdId,
                Name      = NewEventName,
                EventDate = NewEventDate,
                Location  = NewEventLocation,
                Label     = $"{NewEventName}　({NewEventDate:yyyy/MM/dd})",
            };
            AvailableEvents.Add(createdEvent);
            IsCreatingNewEvent = false;
            SelectedEvent      = createdEvent;
        }

        _analysisCompleted = false;
        // Resetting ImportCompleted brings the last-step actions back for the next reading, whose
        // event _instantEventId keeps until that reading resolves its own.
        ImportCompleted    = false;
        CreatedCount       = 0;
        LinkedCount        = 0;
        AnalyzeStatusMessage = "「次へ」を押すと、AIが自動で文字の読み取りを始めます。";
        // Goes back to file selection, skipping the type and event steps.
        CurrentStep        = 2;
    }

    /// <summary>Strips half- and full-width spaces, for comparing names and companies.</summary>
    internal static string NormalizeForMatch(string s) => (s ?? "").Trim().Replace(" ", "").Replace("　", "");

    [RelayCommand]
    private async Task CopyErrors()
    {
        // With no errors the clipboard is left untouched.
        if (AnalyzeErrors.Count == 0) return;
        await _clipboard.SetTextAsync(AnalyzeErrorsText);
    }

    /// <summary>
    /// One error per line, in the order they were recorded.
    /// </summary>
    public string AnalyzeErrorsText => string.Join(Environment.NewLine, AnalyzeErrors);

    /// <summary>
    /// Hooked onto every row by OnExtractedCustomersChanged, so ticking a row updates the selected
    /// count.
    /// </summary>
    private void OnExtractedItemPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(ExtractedCustomerVm.IsSelected))
            OnPropertyChanged(nameof(SelectedExtractedCount));
    }

    /// <summary>
    /// Recomputed on each read; the handlers above raise change notifications for it.
    /// </summary>
    public int SelectedExtractedCount => ExtractedCustomers.Count(e => e.IsSelected);

    /// <summary>
    /// Hooks each new error collection so that AnalyzeErrorsText refreshes as errors are added
    /// during a reading.
    /// </summary>
    partial void OnAnalyzeErrorsChanged(ObservableCollection<string> value)
    {
        value.CollectionChanged += (_, _) => OnPropertyChanged(nameof(AnalyzeErrorsText));
        OnPropertyChanged(nameof(AnalyzeErrorsText));
    }

    /// <summary>
    /// Hooks existing rows and any rows added later, so SelectedExtractedCount follows both
    /// additions and ticks.
    /// </summary>
    partial void OnExtractedCustomersChanged(ObservableCollection<ExtractedCustomerVm> value)
    {
        foreach (var item in value)
        {
            item.PropertyChanged += OnExtractedItemPropertyChanged;
        }
        value.CollectionChanged += (_, e) =>
        {
            if (e.NewItems != null)
            foreach (ExtractedCustomerVm item in e.NewItems)
                item.PropertyChanged += OnExtractedItemPropertyChanged;
            OnPropertyChanged(nameof(SelectedExtractedCount));
        };
        OnPropertyChanged(nameof(SelectedExtractedCount));
    }

    /// <summary>
    /// Applies the select-all state to every row, overwriting individual choices.
    /// </summary>
    partial void OnSelectAllExtractedChanged(bool value)
    {
        foreach (var item in ExtractedCustomers) item.IsSelected = value;
        OnPropertyChanged(nameof(SelectedExtractedCount));
    }

    /// <summary>
    /// Applies to every duplicate check at once; a check switched back to existing still keeps its
    /// selected candidate.
    /// </summary>
    partial void OnSelectAllNewCustomersChanged(bool value)
    {
        foreach (var item in DuplicateChecks) item.IsNewCustomer = value;
    }
}
