/*
 * Backs the team settings screen. LoadAsync rebuilds the member rows and the seat summary. The
 * add, deactivate and role-switch commands call it again, but only after the user service reports
 * success. Every command writes its outcome to Message, using a fixed fallback text when the
 * service returns none. NewPin belongs to the add form but is also the input for PIN reset, so
 * those two commands share it. A separate command links customers to members by matching their
 * free-text assignee name.
 */
using System.Collections.ObjectModel;
using AI_CRM.Core.Domain.Enums;
using AI_CRM.Core.Interfaces;
using AI_CRM.Presentation.Abstractions;
using AI_CRM.Presentation.ViewModels.Base;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace AI_CRM.Presentation.ViewModels.Settings;

/// <summary>
/// チーム（ユーザー）管理画面の ViewModel。
/// 管理者が、メンバーの追加（名前・役割・暗証番号）、利用停止、管理者への昇格/解除、
/// 暗証番号の再設定を行う。本人の暗証番号は本人しか知らない（管理者も再設定はできるが閲覧はできない）。
/// 利用している席数と契約上限は常に表示する。
/// </summary>
public partial class TeamUsersViewModel : ViewModelBase
{
    /// <summary>
    /// Seat limit used whenever the license status reports fewer than one seat.
    /// </summary>
    private const int DefaultSeats = 3;
    private readonly IUserAccountService _userService;
    private readonly IUserAccountRepository _userRepository;
    private readonly ILicenseService _licenseService;
    private readonly ICustomerRepository _customerRepository;
    private readonly IDialogService _dialogService;

    public TeamUsersViewModel(
        IUserAccountService userService,
        IUserAccountRepository userRepository,
        ILicenseService licenseService,
        ICustomerRepository customerRepository,
        IDialogService dialogService)
    {
        _userService = userService;
        _userRepository = userRepository;
        _licenseService = licenseService;
        _customerRepository = customerRepository;
        _dialogService = dialogService;
    }

    [ObservableProperty] private ObservableCollection<TeamUserRowVm> _userRows = new();
    [ObservableProperty] private TeamUserRowVm? _selectedUser;
    [ObservableProperty] private string _seatText = string.Empty;   // 「利用中 1 / 契約席数 3」
    /// <summary>
    /// True once active members reach the limit; only LoadAsync sets it.
    /// </summary>
    [ObservableProperty] private bool _isSeatFull;

    // 新規追加フォーム
    [ObservableProperty] private string _newUserName = string.Empty;
    [ObservableProperty] private bool _newUserIsAdmin;
    [ObservableProperty] private string _newPin = string.Empty;

    [ObservableProperty] private string _message = string.Empty;

    /// <summary>画面表示のたびに一覧と席数を読み直す。</summary>
    public async Task LoadAsync()
    {
        IsBusy = true;
        try
        {
            var list = (await _userRepository.GetAllAsync(true)).ToList();

            // Active members come first because OrderByDescending on a bool puts true before
            // false; within each group rows sort by display name.
            UserRows = new ObservableCollection<TeamUserRowVm>(
                list.OrderByDescending(u => u.IsActive).ThenBy(u => u.DisplayName)
                    .Select(u => new TeamUserRowVm
                    {
                        Id = u.Id,
                        DisplayName = u.DisplayName,
                        Role = u.Role,
                        IsActive = u.IsActive
                    }));

            // 席数は『利用中であること』で数える。利用停止したメンバーは席を空ける（=再度追加できる）。
            var activeCount = list.Count(u => u.IsActive);
            var licensed = _licenseService.GetStatus().Seats;
            // For example, a license status of 0 seats gives a limit of 3, so three active members
            // make IsSeatFull true.
            var limit = licensed >= 1 ? licensed : DefaultSeats;

            SeatText = $"利用中 {activeCount} / 契約席数 {limit}";
            IsSeatFull = activeCount >= limit;
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>新しいメンバーを追加する（役割は管理者/メンバー）。</summary>
    [RelayCommand]
    private async Task AddUserAsync()
    {
        var role = NewUserIsAdmin ? UserRole.Admin : UserRole.Member;
        var result = await _userService.AddUserAsync(NewUserName, role, NewPin);

        Message = result.Success
            ? $"「{result.User?.DisplayName}」さんを追加しました。"
            : result.Message ?? "追加できませんでした。";

        // The form is cleared only on success, so a rejected entry stays in place to be corrected.
        if (result.Success)
        {
            // フォームを空に戻して一覧を読み直す。
            NewUserName = string.Empty;
            NewPin = string.Empty;
            NewUserIsAdmin = false;
            await LoadAsync();
        }
    }

    /// <summary>メンバーの利用を停止する（ログイン不可にする。記録は残す）。席が空く。</summary>
    [RelayCommand]
    private async Task DeactivateUserAsync(TeamUserRowVm? row)
    {
        if (row == null) return;

        var confirmed = await _dialogService.ConfirmAsync(
            $"「{row.DisplayName}」さんの利用を停止しますか？\n" +
            "停止すると、このメンバーはサインインできなくなります（記録は残ります）。",
            title: "利用を停止", icon: DialogIcon.Question);
        // Nothing is sent to the service unless the dialog returns true.
        if (!confirmed) return;

        var result = await _userService.DeactivateUserAsync(row.Id);
        Message = result.Success
            ? $"「{row.DisplayName}」さんの利用を停止しました。"
            : result.Message ?? "停止できませんでした。";
        if (result.Success) await LoadAsync();
    }

    /// <summary>役割（管理者/メンバー）を切り替える。自分自身の変更・最後の管理者の解除はサービス側で拒否される。</summary>
    [RelayCommand]
    private async Task ToggleRoleAsync(TeamUserRowVm? row)
    {
        if (row == null) return;

        // The new role is flipped from the row as last loaded, not re-read from storage; the
        // reload after success brings the rows back in line.
        var newRole = row.Role == UserRole.Admin ? UserRole.Member : UserRole.Admin;
        var result = await _userService.ChangeRoleAsync(row.Id, newRole);

        Message = result.Success
            ? $"「{row.DisplayName}」さんを{(newRole == UserRole.Admin ? "管理者" : "メンバー")}にしました。"
            : result.Message ?? "変更できませんでした。";

        if (result.Success) await LoadAsync();
    }

    /// <summary>暗証番号を再設定する（新しい暗証番号は上のフォームに入れておく）。本人の暗証番号は管理者も閲覧できない。</summary>
    [RelayCommand]
    private async Task ResetPinAsync(TeamUserRowVm? row)
    {
        if (row == null) return;
        // NewPin is the same field the add form uses; only blank input is caught here, and any
        // length or format rule is left to the service.
        if (string.IsNullOrWhiteSpace(NewPin))
        {
            Message = "上の「暗証番号」欄に新しい暗証番号（4桁以上）を入力してから押してください。";
            return;
        }

        var result = await _userService.ResetPinAsync(row.Id, NewPin);

        Message = result.Success
            ? $"「{row.DisplayName}」さんの暗証番号を変更しました。ご本人にお伝えください。"
            : result.Message ?? "変更できませんでした。";

        // No reload follows because nothing shown in the list changes; clearing stops the PIN from
        // lingering in the form.
        if (result.Success) NewPin = string.Empty;
    }

    /// <summary>
    /// メンバー名と一致する「担当者（名前のみ）」のお客様を、メンバーに紐づける（AssignedUserId を埋める）。
    /// 一度だけ実行しておけば、共有テーブルの名前入力を使っていたお客様・タスクも自分の画面に出るようになる。
    /// </summary>
    [RelayCommand]
    private async Task LinkAssignedNamesAsync()
    {
        IsBusy = true;
        try
        {
            var all = (await _userRepository.GetAllAsync(false)).ToList();
            // With no members there is nothing to match, so the command stops early with a
            // message; IsBusy is still reset by the finally block.
            if (all.Count == 0) { Message = "メンバーがまだ登録されていません。"; return; }

            // Names are trimmed and compared ignoring case, and when names collide the first
            // member returned wins; for example, "Sato" and " sato " become one key pointing to
            // whichever came first.
            var byName = all.GroupBy(u => u.DisplayName.Trim(), StringComparer.OrdinalIgnoreCase)
                            .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

            var customers = await _customerRepository.GetAllAsync();
            var linked = 0;
            foreach (var c in customers)
            {
                // Customers already linked are skipped, so running the command again links only
                // new matches.
                if (c.AssignedUserId != null) continue;
                var name = c.AssignedTo?.Trim();
                if (string.IsNullOrEmpty(name)) continue;
                if (!byName.TryGetValue(name, out var user)) continue;

                c.AssignedUserId = user.Id;
                // Each match is saved as soon as it is found, one update per customer, and counted
                // for the result message.
                await _customerRepository.UpdateAsync(c);
                linked++;
            }

            Message = linked > 0
                ? $"{linked} 件のお客様の担当者をメンバーに紐づけました。"
                : "紐づけできるお客様はありませんでした（担当者名とメンバー名が一致した場合に紐づきます）。";
        }
        finally
        {
            IsBusy = false;
        }
    }
}
