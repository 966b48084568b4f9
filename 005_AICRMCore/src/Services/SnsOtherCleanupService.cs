/*
 * Plans and applies the clean-up of a customer's "Other" SNS entries. PreviewAsync classifies each
 * entry with SnsOtherEntryFilter into accounts (counted only), info lines and junk. ExecuteAsync
 * passes the previewed plans to the repository, which applies them.
 */
using AI_CRM.Core.Domain.Enums;
using AI_CRM.Core.Domain.Results;
using AI_CRM.Core.Interfaces;

namespace AI_CRM.Core.Services;

/// <inheritdoc/>
public class SnsOtherCleanupService : ISnsOtherCleanupService
{
    private readonly ICustomerRepository _customerRepository;

    public SnsOtherCleanupService(ICustomerRepository customerRepository)
    {
        _customerRepository = customerRepository;
    }

    public async Task<SnsOtherCleanupPreview> PreviewAsync()
    {
        // Only customers the repository reports as active with at least one Other entry are
        // scanned.
        var customers = await _customerRepository.GetActiveWithSnsKindAsync(SnsKind.Other);

        var plans = new List<SnsOtherCleanupCustomerPlan>();
        var kept = 0;

        foreach (var customer in customers)
        {
            var info = new List<SnsOtherCleanupEntry>();
            var junk = new List<SnsOtherCleanupEntry>();
            // Sorting by Id makes the info and junk lists follow storage order, so the preview is
            // the same on every run.
            foreach (var account in customer.SnsAccounts
                .Where(s => s.Kind == SnsKind.Other)
                .OrderBy(s => s.Id))
            {
                switch (SnsOtherEntryFilter.Classify(account.HandleOrUrl))
                {
                    case SnsOtherEntryKind.Account:
                        kept++; // 読んでわかるので触らない
                        break;
                    case SnsOtherEntryKind.Info:
                        info.Add(new SnsOtherCleanupEntry(account.Id, account.HandleOrUrl));
                        break;
                    default:
                        junk.Add(new SnsOtherCleanupEntry(account.Id, account.HandleOrUrl));
                        break;
                }
            }

            // Customers whose Other entries are all accounts get no plan, but their accounts still
            // count towards kept.
            if (info.Count == 0 && junk.Count == 0)
            {
                continue;
            }
            plans.Add(new SnsOtherCleanupCustomerPlan(
                customer.Id, DisplayNameOf(customer), info, junk));
        }

        return new SnsOtherCleanupPreview(plans, kept);
    }

    public async Task<SnsOtherCleanupResult> ExecuteAsync(SnsOtherCleanupPreview preview)
    {
        // With nothing to change, the repository is not called and an all-zero result is returned.
        if (!preview.HasTargets)
        {
            return new SnsOtherCleanupResult(0, 0, 0, 0);
        }
        return await _customerRepository.ApplySnsOtherCleanupAsync(preview.Customers);
    }

    /// <summary>
    /// プレビューに出す表示名。姓・名を並べ、空なら会社名、それも空なら ID を出す。
    /// </summary>
    private static string DisplayNameOf(AI_CRM.Core.Domain.Entities.Customer c)
    {
        // Joining with a space and then trimming copes with one part being empty: LastName "山田"
        // and FirstName "" give "山田".
        var name = (c.LastName + " " + c.FirstName).Trim();
        if (name.Length == 0)
        {
            name = c.Company.Trim();
        }
        if (name.Length != 0)
        {
            return name;
        }
        // Falls back to the ID, so every plan line still names its customer.
        return $"（名前なし・ID {c.Id}）";
    }
}
