/*
 * Plain, non-notifying row for one customer offered as a merge target.
 */
namespace AI_CRM.Presentation.ViewModels.Customers;

/// <summary>統合先顧客検索結果（氏名サジェスト）。</summary>
public class MergeCandidateVm
{
    public int Id { get; set; }
    public string FullName { get; set; } = "";
    public string Company { get; set; } = "";
}
