/*
 * Drives the sign-in dialog. InitializeAsync must run first: it fills the member list, sorted by
 * display name, and preselects the remembered member. The sign-in command then checks the choice
 * and PIN, verifies them through the account service and, on success, signs the member in and
 * raises CloseRequested with true. Cancel raises it with false.
 */
using System.Collections.ObjectModel;
using AI_CRM.Core.Domain.Entities;
using AI_CRM.Core.Interfaces;
using AI_CRM.Presentation.ViewModels.Base;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace AI_CRM.Presentation.ViewModels.Auth;

/// <summary>
/// モードレスのログインダイアログ (<c>Dialogs/LoginDialog</c>) の ViewModel。
/// </summary>
public partial class LoginViewModel : ViewModelBase
{
    private const string SettingLastSignInUser = "team_last_signin_user";
    private static readonly TimeSpan ThrottleDelay = TimeSpan.FromSeconds(3);
    /// <summary>
    /// From the fifth wrong PIN on, every further failure waits ThrottleDelay (3 seconds) until a
    /// correct PIN resets the count.
    /// </summary>
    private const int ThrottleThreshold = 5;

    private readonly IUserAccountRepository _userRepository;
    private readonly IUserAccountService _userService;
    private readonly ICurrentUserService _currentUser;
    private readonly ISecureSettingsService _settings;
    /// <summary>
    /// Wrong PINs since the last success; it persists across attempts and is cleared only by a
    /// successful sign-in.
    /// </summary>
    private int _failedAttempts;

    /// <summary>View に閉じてよいかを依頼する。<c>true</c> なら認証成功。</summary>
    public event Action<bool>? CloseRequested;

    [ObservableProperty]
    private ObservableCollection<UserAccount> _users = new();

    [ObservableProperty]
    private UserAccount? _selectedUser;

    [ObservableProperty]
    private string _pin = string.Empty;

    [ObservableProperty]
    private string _errorMessage = string.Empty;

    [ObservableProperty]
    private bool _hasError;

    public LoginViewModel(
        IUserAccountRepository userRepository,
        IUserAccountService userService,
        ICurrentUserService currentUser,
        ISecureSettingsService settings)
    {
        _userRepository = userRepository;
        _userService = userService;
        _currentUser = currentUser;
        _settings = settings;
    }

    /// <summary>メンバー一覧を読み込み、前回サインインしたメンバーを選択しておく。</summary>
    public async Task InitializeAsync()
    {
        var users = await _userRepository.GetAllAsync(false);
        Users = new ObservableCollection<UserAccount>(users.OrderBy(u => u.DisplayName));

        var lastName = _settings.Get(SettingLastSignInUser);
        // Matches the remembered member by display name, falls back to the alphabetically first
        // member, and stays null when the list is empty.
        SelectedUser = Users.FirstOrDefault(u => u.DisplayName == lastName) ?? Users.FirstOrDefault();
    }

    [RelayCommand]
    private async Task SignInAsync()
    {
        // Ignores a new sign-in while verification or the throttle wait is still running.
        if (IsBusy) return;

        HasError = false;
        ErrorMessage = string.Empty;

        if (SelectedUser is null)
        {
            ShowError("お名前を選んでください。");
            return;
        }

        if (string.IsNullOrEmpty(Pin))
        {
            ShowError("暗証番号を入力してください。");
            return;
        }

        IsBusy = true;
        try
        {
            var ok = await _userService.VerifyPinAsync(SelectedUser.Id, Pin);
            if (!ok)
            {
                _failedAttempts++;
                if (_failedAttempts >= ThrottleThreshold)
                {
                    ShowError("暗証番号が違います。少し待ってからもう一度お試しください。");
                    // IsBusy stays true during this wait, so repeated presses return early until
                    // the finally block clears it.
                    await Task.Delay(ThrottleDelay);
                    return;
                }

                ShowError("暗証番号が違います。もう一度お試しください。");
                return;
            }

            _failedAttempts = 0;
            _currentUser.SignIn(SelectedUser);
            // Saved by display name, which InitializeAsync matches on the next start.
            _settings.Set(SettingLastSignInUser, SelectedUser.DisplayName);
            CloseRequested?.Invoke(true);
        }
        finally
        {
            // Runs on every path, including an exception from verification, so the command is not
            // left blocked.
            IsBusy = false;
        }
    }

    [RelayCommand]
    private void Cancel()
    {
        CloseRequested?.Invoke(false);
    }

    private void ShowError(string message)
    {
        ErrorMessage = message;
        HasError = true;
    }
}
