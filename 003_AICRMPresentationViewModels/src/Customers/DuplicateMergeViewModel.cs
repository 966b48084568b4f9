/*
 * Drives the duplicate-customer review screen: LoadAsync fetches candidate pairs from
 * CustomerService and wraps each one as a selected DuplicatePairVm. The per-pair and bulk commands
 * then either merge a pair or record it as distinct, and they remove it from Pairs only on
 * success. SelectedCount is a query over Pairs rather than a stored value, so it and the bulk
 * commands' enabled state are re-announced by hand whenever selection, the collection or IsLoading
 * changes. LoadAsync must run before any command has pairs to act on.
 */
using System.Collections.ObjectModel;
using AI_CRM.Core.Services;
using AI_CRM.Presentation.Abstractions;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace AI_CRM.Presentation.ViewModels.Customers;

/// <summary>
/// 重複検知型マージサジェスト。
/// <b>見つかった組を 1 件ずつ表示し、人が「まとめる／別のお客様」を判定する</b>（自動では何も
/// 起こさない。誤マージは取り返しがつかないため）。
/// </summary>
public partial class DuplicateMergeViewModel : ObservableObject
{
    private readonly CustomerService _customerService;
    private readonly IDialogService _dialogService;

    /// <summary>
    /// Raising this also refreshes SelectedCount and re-evaluates both bulk commands, which
    /// CanActOnSelection disables while a load or action runs; the single-pair commands have no
    /// such guard.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SelectedCount))]
    [NotifyCanExecuteChangedFor(nameof(MergeSelectedCommand))]
    [NotifyCanExecuteChangedFor(nameof(KeepSeparateSelectedCommand))]
    private bool _isLoading;

    [ObservableProperty]
    private string _statusText = "検索中...";

    [ObservableProperty]
    private ObservableCollection<DuplicatePairVm> _pairs = new();

    /// <summary>
    /// 選択されているペアの件数。
    /// </summary>
    public int SelectedCount => Pairs.Count(p => p.IsSelected);

    /// <summary>
    /// 閉じた時点で 1 件でも「まとめた」かどうか。
    /// </summary>
    public bool MergedAny { get; private set; }

    public DuplicateMergeViewModel(CustomerService customerService, IDialogService dialogService)
    {
        _customerService = customerService;
        _dialogService = dialogService;
    }

    public async Task LoadAsync()
    {
        IsLoading = true;
        try
        {
            var found = await _customerService.DetectDuplicatesAsync();
            // Pairs is replaced rather than cleared, so the subscriptions below attach to the new
            // collection and its items. Every row starts selected, so the bulk actions cover all
            // findings by default. The older record is kept, and equal timestamps also keep the
            // left side.
            Pairs = new ObservableCollection<DuplicatePairVm>(found.Select(p => new DuplicatePairVm
            {
                LeftId = p.Item1.Id,
                LeftName = p.Item1.Name,
                LeftCompany = p.Item1.Company,
                LeftCreatedAt = p.Item1.CreatedAt,
                RightId = p.Item2.Id,
                RightName = p.Item2.Name,
                RightCompany = p.Item2.Company,
                RightCreatedAt = p.Item2.CreatedAt,
                IsSelected = true,
                // 登録日時が古い側を既定で残す。
                KeepLeft = p.Item1.CreatedAt <= p.Item2.CreatedAt,
            }));
            // Row selection changes reach SelectedCount and the bulk commands only through this
            // subscription.
            foreach (var pair in Pairs)
            {
                pair.PropertyChanged += OnPairPropertyChanged;
            }
            // Removals made by the merge and keep-separate commands raise this, which refreshes
            // the count and the commands' enabled state.
            Pairs.CollectionChanged += (_, _) =>
            {
                OnPropertyChanged(nameof(SelectedCount));
                NotifyCommands();
            };
            StatusText = Pairs.Count == 0 ? "同じお客様は見つかりませんでした。" : $"{Pairs.Count} 件の同じお客様が見つかりました。";
        }
        catch (Exception ex)
        {
            // A failed search leaves the earlier Pairs in place and only reports the message.
            StatusText = "検索に失敗しました: " + ex.Message;
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    private void SelectAll()
    {
        // Sets every row selected, then announces the count and command state once for the whole
        // batch.
        foreach (var pair in Pairs)
        {
            pair.IsSelected = true;
        }
        OnPropertyChanged(nameof(SelectedCount));
        NotifyCommands();
    }

    [RelayCommand]
    private void DeselectAll()
    {
        foreach (var pair in Pairs)
        {
            pair.IsSelected = false;
        }
        OnPropertyChanged(nameof(SelectedCount));
        NotifyCommands();
    }

    /// <summary>どちらを残すかをこのペアについて反転させる。</summary>
    [RelayCommand]
    private void SwapKeep(DuplicatePairVm? pair)
    {
        if (pair is null)
        {
            return;
        }
        // Only flips which side is kept; the merge commands read the outcome through KeepId and
        // MergeAwayId when they run.
        pair.KeepLeft = !pair.KeepLeft;
    }

    /// <summary>
    /// Gates both bulk commands: false while loading or when no row is selected. For example, three
    /// rows that are all deselected give false.
    /// </summary>
    private bool CanActOnSelection() => !IsLoading && Pairs.Any(p => p.IsSelected);

    [RelayCommand(CanExecute = nameof(CanActOnSelection))]
    private async Task MergeSelected()
    {
        // Snapshot with ToList, because the loop below removes merged pairs from Pairs, and a live
        // query over it could not be enumerated meanwhile.
        var targets = Pairs.Where(p => p.IsSelected).ToList();
        if (targets.Count == 0)
        {
            return;
        }
        if (!await _dialogService.ConfirmAsync(
                $"選択した {targets.Count} 件の重複ペアをすべてまとめますか？\n" +
                "緑色で「残す」と表示されているお客様に、もう一方の情報をまとめます。",
                "一括でまとめる確認",
                DialogIcon.Question))
        {
            return;
        }
        IsLoading = true;
        var succeeded = 0;
        var errors = new List<string>();
        try
        {
            foreach (var pair in targets)
            {
                // Each pair has its own try, so one failure doesn't stop the rest; failed pairs
                // stay in Pairs, still selected, and are listed in the warning.
                try
                {
                    await _customerService.MergeCustomersAsync(pair.MergeAwayId, pair.KeepId);
                    Pairs.Remove(pair);
                    // Set per success, so it stays true even if later pairs fail.
                    MergedAny = true;
                    succeeded++;
                }
                catch (Exception ex)
                {
                    errors.Add($"{pair.LeftName} / {pair.RightName}: {ex.Message}");
                }
            }
        }
        finally
        {
            IsLoading = false;
        }
        UpdateStatus();
        OnPropertyChanged(nameof(SelectedCount));
        if (errors.Count == 0)
        {
            await _dialogService.InfoAsync($"{succeeded} 件をまとめました。", "完了");
            return;
        }
        // For example, five selected with two failures reports three successes and two failures,
        // with one name pair and message per line.
        await _dialogService.WarnAsync($"{succeeded} 件成功、{errors.Count} 件失敗:\n\n{string.Join('\n', errors)}", "一部エラー");
    }

    [RelayCommand(CanExecute = nameof(CanActOnSelection))]
    private async Task KeepSeparateSelected()
    {
        var targets = Pairs.Where(p => p.IsSelected).ToList();
        if (targets.Count == 0)
        {
            return;
        }
        if (!await _dialogService.ConfirmAsync(
                $"選択した {targets.Count} 件を別のお客様として両方とも残しますか？\n" +
                "この組み合わせは次回以降「同じ人をまとめる」に表示されなくなります。",
                "別のお客様として残す",
                DialogIcon.Question))
        {
            return;
        }
        IsLoading = true;
        try
        {
            try
            {
                // All selected pairs go in one call, and pairs leave the list only if that call
                // returns. A failure therefore keeps every target on screen, unlike the per-pair
                // handling in MergeSelected.
                await _customerService.ExcludeDuplicatePairsAsync(targets.Select(p => (p.LeftId, p.RightId)));
                foreach (var pair in targets)
                {
                    Pairs.Remove(pair);
                }
            }
            catch (Exception ex)
            {
                await _dialogService.ErrorAsync("記録に失敗しました。\n" + ex.Message, "エラー");
            }
        }
        finally
        {
            IsLoading = false;
        }
        // Runs after a failure too, so the remaining count is refreshed either way.
        UpdateStatus();
        OnPropertyChanged(nameof(SelectedCount));
    }

    [RelayCommand]
    private async Task Merge(DuplicatePairVm? pair)
    {
        if (pair is null)
        {
            return;
        }
        IsLoading = true;
        try
        {
            // Merges one row without a confirmation dialog; on failure the row stays and the error
            // is shown.
            await _customerService.MergeCustomersAsync(pair.MergeAwayId, pair.KeepId);
            MergedAny = true;
            Pairs.Remove(pair);
            UpdateStatus();
        }
        catch (Exception ex)
        {
            await _dialogService.ErrorAsync("統合に失敗しました。\n" + ex.Message, "エラー");
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    private async Task KeepSeparate(DuplicatePairVm? pair)
    {
        if (pair is null)
        {
            return;
        }
        IsLoading = true;
        try
        {
            // Sends a one-element sequence to the same service call the bulk path uses.
            await _customerService.ExcludeDuplicatePairsAsync(new[] { (pair.LeftId, pair.RightId) });
            Pairs.Remove(pair);
            UpdateStatus();
        }
        catch (Exception ex)
        {
            await _dialogService.ErrorAsync("記録に失敗しました。\n" + ex.Message, "エラー");
        }
        finally
        {
            IsLoading = false;
        }
    }

    private void OnPairPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Only IsSelected matters here; other row changes such as KeepLeft leave the count and
        // command state untouched.
        if (e.PropertyName != nameof(DuplicatePairVm.IsSelected))
        {
            return;
        }
        OnPropertyChanged(nameof(SelectedCount));
        NotifyCommands();
    }

    private void NotifyCommands()
    {
        MergeSelectedCommand.NotifyCanExecuteChanged();
        KeepSeparateSelectedCommand.NotifyCanExecuteChanged();
    }

    private void UpdateStatus()
    {
        // Reports progress after an action rather than search results; an empty list means every
        // pair was handled.
        StatusText = Pairs.Count == 0 ? "すべて処理しました。" : $"残り {Pairs.Count} 件";
    }
}
