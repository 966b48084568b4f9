/*
 * Moves the main content area between screens. View models call it instead of reaching the main
 * view model; none of these methods asks the current page whether it may be left.
 */
using AI_CRM.Presentation.ViewModels.Base;

namespace AI_CRM.Presentation.Abstractions;

/// <summary>メイン画面の表示切り替え。</summary>
public interface INavigationService
{
    /// <summary>呼び出し側が作った画面をそのまま表示する。</summary>
    void NavigateTo(ViewModelBase viewModel);

    /// <summary>顧客一覧へ戻る（保存済みの絞り込み条件を復元する）。</summary>
    void NavigateBackToCustomerList();

    void NavigateToCompanyList();

    /// <summary>会社編集画面を開く。0 なら新規作成。</summary>
    void NavigateToCompanyEditor(int companyId);

    /// <summary>顧客詳細を読み込んでから表示する。<paramref name="back"/> は「戻る」で実行する処理。</summary>
    Task NavigateToCustomerDetailAsync(int customerId, Action? back);

    void NavigateToImportWizard();

    /// <summary>直近の取り込みで登録した顧客を一覧に出す（イベント指定があればその参加者）。</summary>
    void NavigateToImportedCustomers(int? eventId);

    void NavigateToMessageTemplates();

    /// <summary>設定画面の読み取り設定タブを開く。</summary>
    void NavigateToScanSettings();

    /// <summary>連絡先同期などの処理中表示を切り替える。</summary>
    void SetContactSyncBusy(bool busy, string text = "", int progress = 0, int total = 0);
}
