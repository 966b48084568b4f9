/*
 * Drives the product-key dialog. The constructor reads the license status once to pick the
 * headline and the first message. Activate sends the entered key to the license service and closes
 * with true only when the result is Active, while Quit closes with false. If the window hasn't set
 * CloseRequested, nothing closes, but Activated and the message still update.
 */
using AI_CRM.Core.Domain.Results;
using AI_CRM.Core.Interfaces;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace AI_CRM.Presentation.ViewModels.Settings;

/// <summary>
/// ライセンス認証画面。試用期間が終了した場合は見出しでそれを伝える。
/// プロダクトキー入力だけを表示するモーダル。
/// </summary>
public partial class LicenseActivationViewModel : ObservableObject
{
    private readonly ILicenseService _license;

    /// <summary>マシンフィンガープリント（ライセンス認証単位）。</summary>
    public string MachineId { get; }

    /// <summary>認証に成功したか。ウィンドウ側がDialogResultの判断に使う。</summary>
    public bool Activated { get; private set; }

    /// <summary>ウィンドウ側が渡す。成功したらtrue、画面を閉じたい時（終了等）はfalse。</summary>
    public Action<bool>? CloseRequested { get; set; }

    [ObservableProperty]
    private string _productKey = string.Empty;

    [ObservableProperty]
    private string _statusMessage = string.Empty;

    [ObservableProperty]
    private string _headline = "ライセンス認証";

    public LicenseActivationViewModel(ILicenseService license, IMachineIdentityService machine)
    {
        _license = license;
        // The fingerprint is read once, when the dialog is built.
        MachineId = machine.GetFingerprint();

        var status = _license.GetStatus();
        Headline = status.State == LicenseState.TrialExpired ? "試用期間が終了しました" : "ライセンス認証";
        // A null status message falls back to the prompt asking for a key.
        StatusMessage = status.Message ?? "プロダクトキーを入力してください。";
    }

    [RelayCommand]
    private void Activate()
    {
        var result = _license.Activate(ProductKey);
        if (result.State == LicenseState.Active)
        {
            Activated = true;
            StatusMessage = "認証に成功しました。";
            CloseRequested?.Invoke(true);
        }
        else
        {
            // ProductKey is not cleared after a failure, so the key can be corrected and tried
            // again.
            StatusMessage = result.Message ?? "認証に失敗しました。";
        }
    }

    [RelayCommand]
    private void Quit()
    {
        CloseRequested?.Invoke(false);
    }
}
