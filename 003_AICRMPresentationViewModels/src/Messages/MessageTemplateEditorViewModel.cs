/*
 * Backs the template editor screen, where one view model serves create, copy and edit modes. A
 * private id chooses between them: zero means a new record and any other value is the template
 * being edited. Callers first run InitForCreate, InitForCopy or LoadAsync to fill the observable
 * fields. Save then turns those fields into a MessageTemplate entity, and the attachment commands
 * keep the attachment list in step with files held by the attachment service.
 * MessageTemplateItemVm is a separate, read-only projection used for list rows.
 */
using System.Collections.ObjectModel;
using System.Text.Json;
using AI_CRM.Core.Domain.Entities;
using AI_CRM.Core.Domain.Enums;
using AI_CRM.Core.Interfaces;
using AI_CRM.Presentation.Abstractions;
using AI_CRM.Presentation.ViewModels.Base;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace AI_CRM.Presentation.ViewModels.Messages;

/// <summary>
/// テンプレート編集/作成ビューモデル
/// </summary>
public partial class MessageTemplateEditorViewModel : ViewModelBase
{
    private readonly IMessageTemplateService _messageTemplateService;
    private readonly IAttachmentService _attachmentService;
    private readonly INavigationService _navigationService;
    private readonly ISecureSettingsService _secureSettings;
    private readonly IDialogService _dialogService;
    private readonly IFilePickerService _filePicker;

    /// <summary>
    /// Zero means Save creates a new template; any other value is the id that Save fetches and
    /// overwrites.
    /// </summary>
    private int _editingId;

    /// <summary>
    /// Stored files removed in the editor; they are deleted only after a successful Save.
    /// </summary>
    private readonly List<string> _pendingDeletions = new();

    public IEnumerable<TemplateType> TemplateTypes { get; } = Enum.GetValues<TemplateType>();
    /// <summary>
    /// Replaced in the constructor by LoadTargetSegments, so this one-entry default lasts only
    /// until construction finishes.
    /// </summary>
    public IReadOnlyList<string> TargetSegments { get; private set; } = new[] { "全顧客共通" };

    [ObservableProperty] private string _templateName = string.Empty;
    [ObservableProperty] private TemplateType _templateType;
    [ObservableProperty] private string _targetSegment = string.Empty;
    [ObservableProperty] private string _subject = string.Empty;
    [ObservableProperty] private string _body = string.Empty;
    [ObservableProperty] private bool _isHtml;
    [ObservableProperty] private ObservableCollection<AttachmentItemVm> _attachments = new();

    /// <summary>
    /// Fixed insertion tokens shown to the user; nothing in this class substitutes them.
    /// </summary>
    public static IReadOnlyList<string> Placeholders { get; } =
    [
        "{{氏名}}",
        "{{姓}}",
        "{{名}}",
        "{{会社名}}",
        "{{役職}}",
        "{{イベント名}}",
        "{{開催日}}",
        "{{開催場所}}"
    ];

    public MessageTemplateEditorViewModel(
        IMessageTemplateService messageTemplateService,
        IAttachmentService attachmentService,
        INavigationService navigationService,
        ISecureSettingsService secureSettings,
        IDialogService dialogService,
        IFilePickerService filePicker)
    {
        _messageTemplateService = messageTemplateService;
        _attachmentService = attachmentService;
        _navigationService = navigationService;
        _secureSettings = secureSettings;
        _dialogService = dialogService;
        _filePicker = filePicker;
        // Runs before any Init or Load method, so TargetSegment already has a default when a mode
        // is chosen.
        LoadTargetSegments();
    }

    /// <summary>
    /// Reads a JSON string array from secure settings; an empty or missing value, or JSON null,
    /// gives an empty list, while malformed JSON throws from the constructor.
    /// </summary>
    private void LoadTargetSegments()
    {
        var json = _secureSettings.Get("segment_list");
        List<string> list = string.IsNullOrEmpty(json)
            ? new List<string>()
            : JsonSerializer.Deserialize<List<string>>(json) ?? new List<string>();
        // The shared entry is always appended last, so the list is never empty and the Count
        // checks below always pick index 0. For example, a stored ["A","B"] becomes
        // ["A","B","全顧客共通"] and selects "A"; with nothing stored it selects the shared entry.
        TargetSegments = [.. list, "全顧客共通"];
        TargetSegment = TargetSegments.Count > 0 ? TargetSegments[0] : string.Empty;
    }

    /// <summary>
    /// 新規作成モードで初期化する（ナビゲーション引数なし時に使用）
    /// </summary>
    public void InitForCreate()
    {
        _editingId = 0;
        TemplateName = string.Empty;
        TemplateType = TemplateType.SetupGuide;
        TargetSegment = TargetSegments.Count > 0 ? TargetSegments[0] : string.Empty;
        Subject = string.Empty;
        Body = string.Empty;
        IsHtml = false;
        Attachments.Clear();
        _pendingDeletions.Clear();
    }

    /// <summary>
    /// コピー作成モードで初期化する（既存テンプレートを複製して新規作成）
    /// </summary>
    public void InitForCopy(MessageTemplate source)
    {
        // A zero id makes Save insert a new record rather than update the source; attachments are
        // cleared, so the copy starts with none.
        _editingId = 0;
        TemplateName = $"{source.Name} のコピー";
        TemplateType = source.TemplateType;
        TargetSegment = source.TargetSegment;
        Subject = source.Subject;
        Body = source.Body;
        IsHtml = source.IsHtml;
        Attachments.Clear();
        _pendingDeletions.Clear();
    }

    public async Task LoadAsync(int templateId)
    {
        var template = await _messageTemplateService.GetTemplateByIdAsync(templateId);
        // An unknown id leaves every field as it was, so the screen keeps whatever an earlier Init
        // call set.
        if (template == null) return;

        _editingId = template.Id;
        _pendingDeletions.Clear();
        TemplateName = template.Name;
        TemplateType = template.TemplateType;
        TargetSegment = template.TargetSegment;
        Subject = template.Subject;
        Body = template.Body;
        IsHtml = template.IsHtml;
        // Replaces the collection object itself, which raises a property change, whereas the Init
        // methods clear the existing instance in place.
        Attachments = new ObservableCollection<AttachmentItemVm>(
            template.Attachments.Select(a => new AttachmentItemVm
            {
                Id = a.Id,
                FileName = a.FileName,
                FilePath = a.FilePath,
                FileSizeBytes = a.FileSizeBytes
            }));
    }

    [RelayCommand]
    private async Task Save()
    {
        IsBusy = true;
        try
        {
            // Only the id decides between insert and update; field values are saved as entered,
            // with no validation here.
            if (_editingId == 0)
            {
                var entity = new MessageTemplate
                {
                    Name = TemplateName,
                    TemplateType = TemplateType,
                    TargetSegment = TargetSegment,
                    Subject = Subject,
                    Body = Body,
                    IsHtml = IsHtml,
                    CreatedAt = DateTime.UtcNow,
                    UpdatedAt = DateTime.UtcNow,
                    Attachments = Attachments.Select(ToTemplateAttachment).ToList()
                };
                await _messageTemplateService.CreateTemplateAsync(entity);
            }
            else
            {
                var existing = await _messageTemplateService.GetTemplateByIdAsync(_editingId);
                // If the record no longer exists, nothing is saved, but the code below still
                // navigates back to the list.
                if (existing != null)
                {
                    existing.Name = TemplateName;
                    existing.TemplateType = TemplateType;
                    existing.TargetSegment = TargetSegment;
                    existing.Subject = Subject;
                    existing.Body = Body;
                    existing.IsHtml = IsHtml;
                    existing.UpdatedAt = DateTime.UtcNow;
                    // Attachments are rebuilt from the screen's list, so removing an item in the
                    // editor drops it from the saved template.
                    existing.Attachments.Clear();
                    foreach (var a in Attachments) existing.Attachments.Add(ToTemplateAttachment(a));
                    await _messageTemplateService.UpdateTemplateAsync(existing);
                }
            }
            foreach (var path in _pendingDeletions) _attachmentService.DeleteAttachment(path);
            _pendingDeletions.Clear();
            // Reached only when no exception is thrown; the finally block clears IsBusy on both
            // paths and lets any exception propagate.
            _navigationService.NavigateToMessageTemplates();
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Ignores the item's Id and stamps AddedAt with the current time, so each save gives every
    /// attachment a fresh AddedAt.
    /// </summary>
    private static TemplateAttachment ToTemplateAttachment(AttachmentItemVm a) => new()
    {
        FileName = a.FileName,
        FilePath = a.FilePath,
        FileSizeBytes = a.FileSizeBytes,
        AddedAt = DateTime.UtcNow
    };

    [RelayCommand]
    private void Cancel()
    {
        _navigationService.NavigateToMessageTemplates();
    }

    [RelayCommand]
    private async Task AddAttachment()
    {
        var filePath = await _filePicker.OpenFileAsync("添付ファイルを選択", null, null);

        // A null path means the picker returned no file, and nothing changes.
        if (filePath == null)
            return;

        try
        {
            var fileInfo = new FileInfo(filePath);
            // Size is checked before the file is copied into storage; only
            // InvalidOperationException is caught and shown as a warning, while other exceptions
            // propagate.
            _attachmentService.ValidateAttachmentSize(fileInfo.Length);

            var (storedPath, sizeBytes) = await _attachmentService.StoreAttachmentAsync(filePath);
            // The display name comes from the original path, but FilePath stores the stored copy's
            // location, which later removal deletes.
            Attachments.Add(new AttachmentItemVm
            {
                FileName = Path.GetFileName(filePath),
                FilePath = storedPath,
                FileSizeBytes = sizeBytes
            });
        }
        catch (InvalidOperationException ex)
        {
            await _dialogService.WarnAsync(ex.Message, "添付ファイルエラー");
        }
    }

    [RelayCommand]
    private void RemoveAttachment(AttachmentItemVm? item)
    {
        if (item == null) return;
        // The stored file is deleted only once a later Save succeeds; Cancel keeps it.
        _pendingDeletions.Add(item.FilePath);
        Attachments.Remove(item);
    }
}

public partial class MessageTemplateItemVm : ObservableObject
{
    [ObservableProperty] private int _id;
    [ObservableProperty] private string _name = string.Empty;
    [ObservableProperty] private TemplateType _templateType;
    [ObservableProperty] private string _targetSegment = string.Empty;
    [ObservableProperty] private string _subject = string.Empty;
    [ObservableProperty] private DateTime _updatedAt;

    /// <summary>
    /// Copies only the columns a list row needs; body, HTML flag and attachments are not carried
    /// over.
    /// </summary>
    public static MessageTemplateItemVm FromEntity(MessageTemplate t) => new()
    {
        Id = t.Id,
        Name = t.Name,
        TemplateType = t.TemplateType,
        TargetSegment = t.TargetSegment,
        Subject = t.Subject,
        UpdatedAt = t.UpdatedAt
    };
}
