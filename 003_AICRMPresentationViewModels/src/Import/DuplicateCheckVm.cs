/*
 * Holds one extracted record and its matching existing customers for a duplicate check; choosing a
 * candidate copies its Id into SelectedExistingId, while IsNewCustomer and IsImported are separate
 * flags.
 */
using System.Collections.Generic;
using AI_CRM.Presentation.ViewModels.Customers;
using CommunityToolkit.Mvvm.ComponentModel;

namespace AI_CRM.Presentation.ViewModels.Import
{
    public partial class DuplicateCheckVm : ObservableObject
    {
        public ExtractedCustomerVm Extracted { get; set; } = new();
        public List<CustomerListItemVm> Candidates { get; set; } = new();

        /// <summary>
        /// These are computed on each read from Candidates, so replacing or filling the list raises
        /// no change notification.
        /// </summary>
        public bool HasCandidates => Candidates.Count > 0;
        public string StatusText => Candidates.Count > 0 ? "登録済みの可能性あり" : "新規";

        // ★ 選択中既存顧客IDと「新規取り込み」フラグ
        [ObservableProperty] private int? _selectedExistingId;
        [ObservableProperty] private bool _isNewCustomer = true;  // 初期は新規

        // 選択中の既存顧客（候補の中から明示的に選択された情報）
        [ObservableProperty] private CustomerListItemVm? _selectedCandidate;

        partial void OnSelectedCandidateChanged(CustomerListItemVm? value)
        {
            // Clearing the selection sets the id to null.
            SelectedExistingId = value?.Id;
        }

        // Importボタン押下済みか（画面で使用）
        [ObservableProperty] private bool _isImported = false;
    }
}
