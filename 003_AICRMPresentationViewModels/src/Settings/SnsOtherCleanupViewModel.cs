/*
 * Drives a two-step cleanup of SNS entries: PreviewAsync fetches a plan from the cleanup service
 * and turns it into display rows and a summary, and ExecuteAsync asks for confirmation before
 * passing that same stored plan back to the service. The plan kept in _preview is the state
 * linking the two commands, so ExecuteAsync does nothing until a preview with targets has run.
 * Cancel clears all preview state and is also reused after a successful run. Only
 * InvalidOperationException is caught, and its message goes to StatusMessage.
 */
using System.Collections.ObjectModel;
using AI_CRM.Core.Domain.Results;
using AI_CRM.Core.Interfaces;
using AI_CRM.Presentation.Abstractions;
using AI_CRM.Presentation.ViewModels.Base;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace AI_CRM.Presentation.ViewModels.Settings;

/// <summary>
/// SNS の「その他」を整理する ViewModel。整理対象のプレビューを見せてから実行へ進める
/// （プレビュー → 確認 → 実行 の流れ）。
/// </summary>
public partial class SnsOtherCleanupViewModel : ViewModelBase
{
    private readonly ISnsOtherCleanupService _cleanupService;
    private readonly IDialogService _dialogService;
    /// <summary>
    /// Plan from the last preview; ExecuteAsync sends exactly this object, so what runs is what was
    /// shown, and null means there is nothing to run.
    /// </summary>
    private SnsOtherCleanupPreview? _preview;

    [ObservableProperty]
    private bool _isPreviewVisible;

    [ObservableProperty]
    private bool _hasTargets;

    [ObservableProperty]
    private string _previewSummary = string.Empty;

    [ObservableProperty]
    private ObservableCollection<SnsOtherCleanupPreviewItem> _previewItems = new();

    /// <summary>整理できなかった理由などの結果メッセージ。</summary>
    [ObservableProperty]
    private string _statusMessage = string.Empty;

    public SnsOtherCleanupViewModel(ISnsOtherCleanupService cleanupService, IDialogService dialogService)
    {
        _cleanupService = cleanupService;
        _dialogService = dialogService;
    }

    [RelayCommand]
    private async Task PreviewAsync()
    {
        IsBusy = true;
        // Clears any earlier result so a new failure or result is not shown alongside stale text.
        StatusMessage = string.Empty;
        try
        {
            var preview = await _cleanupService.PreviewAsync();
            _preview = preview;
            // A fresh collection replaces the old one, so the bound view receives the whole new
            // list through a single property change.
            PreviewItems = new ObservableCollection<SnsOtherCleanupPreviewItem>(
                preview.Customers.Select(SnsOtherCleanupPreviewItem.FromPlan));
            HasTargets = preview.HasTargets;
            // With 3 customers, 4 moves, 2 discards and 5 kept, the summary reads 3名, 4件, 2件 and
            // 5件 left as SNS; with no targets only the nothing-to-clean text appears, yet the
            // panel still opens.
            PreviewSummary = preview.HasTargets
                ? $"対象のお客様 {preview.Customers.Count}名 / メモへ移す {preview.MoveCount}件 / 捨てる {preview.DiscardCount}件" +
                  $"（SNS として残すもの {preview.KeptCount}件はそのままです）。" +
                  "メモへ移す記載は、メモの末尾に「名刺のその他の記載:」の見出しを付けて1件1行で書き足します。"
                : "整理が必要な「その他」の SNS はありません。";
            IsPreviewVisible = true;
        }
        catch (InvalidOperationException ex)
        {
            StatusMessage = $"整理の確認ができませんでした: {ex.Message}";
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private void Cancel()
    {
        IsPreviewVisible = false;
        _preview = null;
        PreviewItems = new ObservableCollection<SnsOtherCleanupPreviewItem>();
        PreviewSummary = string.Empty;
        HasTargets = false;
    }

    [RelayCommand]
    private async Task ExecuteAsync()
    {
        var preview = _preview;
        // The property pattern also rejects null, so the command is a no-op until a preview has
        // found at least one target.
        if (preview is not { HasTargets: true })
            return;

        var confirmed = await _dialogService.ConfirmAsync(
            $"お客様 {preview.Customers.Count}名の「その他」の SNS を整理します。\n" +
            $"・メモへ移す: {preview.MoveCount}件\n" +
            $"・捨てる: {preview.DiscardCount}件\n" +
            "メモが変わったお客様は、次の連絡先の同期で送られます。この操作は元に戻せません。実行してよろしいですか？",
            "SNS の「その他」の整理",
            DialogIcon.Question);
        // Declining leaves the preview in place, so the user can still cancel or run it later.
        if (!confirmed) return;

        IsBusy = true;
        try
        {
            var result = await _cleanupService.ExecuteAsync(preview);
            StatusMessage = $"お客様 {result.CustomerCount}名の「その他」の SNS を整理しました" +
                            $"（メモへ移した {result.MovedCount}件・捨てた {result.DiscardedCount}件・" +
                            $"メモを書き足したお客様 {result.MemoUpdatedCustomerCount}名）";
            // Success reuses Cancel to drop the executed plan, so the same plan cannot be run
            // twice; StatusMessage is set first and Cancel leaves it untouched.
            Cancel();
        }
        catch (InvalidOperationException ex)
        {
            // On failure the preview and the stored plan are kept, so the same plan can be
            // retried.
            StatusMessage = $"整理できませんでした: {ex.Message}";
        }
        finally
        {
            IsBusy = false;
        }
    }
}

/// <summary>プレビュー表示用の行（1お客様ぶんの整理内容を、表示しやすい文字列にまとめる）。</summary>
public sealed record SnsOtherCleanupPreviewItem(string DisplayName, string MoveText, string DiscardText)
{
    /// <summary>メモへ移す記載が1件以上あるか。</summary>
    public bool HasMove => MoveText.Length > 0;

    /// <summary>捨てる記載が1件以上あるか。</summary>
    public bool HasDiscard => DiscardText.Length > 0;

    /// <summary>
    /// Each list of entry values is joined with newlines; an empty list gives an empty string,
    /// which makes HasMove or HasDiscard false.
    /// </summary>
    public static SnsOtherCleanupPreviewItem FromPlan(SnsOtherCleanupCustomerPlan plan) =>
        new(
            plan.DisplayName,
            string.Join("\n", plan.MoveToMemo.Select(e => e.Value)),
            string.Join("\n", plan.Discard.Select(e => e.Value)));
}
