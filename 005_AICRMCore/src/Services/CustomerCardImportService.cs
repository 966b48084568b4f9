/*
 * Imports one paper business card either as a new customer or onto an existing one, chosen by
 * whether the request carries ExistingCustomerId. The new path builds a Customer from the draft,
 * resolves or creates its company, saves it, then attaches card images, industry, need and hobby
 * tags and event attendance under the new id. The existing path runs the same attachment steps
 * against the given id without touching the customer's own fields, then moves its last-contacted
 * date. Both return the customer id and whether it was newly created.
 */
using AI_CRM.Core.Domain.Entities;
using AI_CRM.Core.Domain.Enums;
using AI_CRM.Core.Domain.Import;
using AI_CRM.Core.Interfaces;

namespace AI_CRM.Core.Services;

/// <summary>
/// 紙の名刺取込で「顧客登録」と「対面イベント参加」の2つを一度で行うアプリケーションサービスの土台。
/// 既存名刺検索(ExistingCustomerId 指定)なら既存顧客に追加、新規なら顧客登録→紐付けの順で行う。
/// </summary>
public class CustomerCardImportService
{
    private readonly CustomerService _customerService;
    private readonly ICompanyService _companyService;
    private readonly IEventService _eventService;
    private readonly IBusinessCardImageStore _businessCardImageStore;

    /// <summary>
    /// Side labels stored with each card image; the front is always saved with sort order 0 and the
    /// back with 1.
    /// </summary>
    private const string SideFront = "front";
    private const string SideBack = "back";

    public CustomerCardImportService(CustomerService customerService, ICompanyService companyService, IEventService eventService, IBusinessCardImageStore businessCardImageStore)
    {
        _customerService = customerService;
        _companyService = companyService;
        _eventService = eventService;
        _businessCardImageStore = businessCardImageStore;
    }

    /// <summary>
    /// An id in the request always wins, even when the draft customer data is filled in, and in
    /// that case the draft is ignored.
    /// </summary>
    public async Task<CardImportResult> ImportAsync(CardImportRequest request)
    {
        if (request.ExistingCustomerId.HasValue)
        {
            return await ImportToExistingCustomerAsync(request, request.ExistingCustomerId.Value);
        }

        return await ImportAsNewCustomerAsync(request);
    }

    private async Task<CardImportResult> ImportAsNewCustomerAsync(CardImportRequest request)
    {
        // Setting the contact date on the draft saves it together with the customer in one create,
        // whereas the existing path needs a separate update for it.
        var draft = BuildCustomer(request.Customer);
        draft.LastContactedAt = request.ContactDate;

        // The company must be resolved before CreateCustomerAsync so that CompanyId goes into the
        // saved row. The lookup uses the trimmed name, while the Company text on the customer
        // keeps the draft's original spacing.
        if (!string.IsNullOrWhiteSpace(draft.Company))
        {
            var company = await _companyService.GetOrCreateAsync(draft.Company.Trim());
            draft.CompanyId = company.Id;
        }

        // Every later step needs created.Id, so this create has to come first.
        var created = await _customerService.CreateCustomerAsync(draft);

        // Images are stored only when the front path points to an existing file, so a back image
        // without a usable front is not saved. The front is cropped with FrontBox, and the back is
        // stored with no crop box.
        if (!string.IsNullOrEmpty(request.FrontImagePath) && File.Exists(request.FrontImagePath))
        {
            var frontPath = _businessCardImageStore.SaveCropped(request.FrontImagePath, created.Id, request.FrontBox);
            await _customerService.AddBusinessCardAsync(created.Id, frontPath, SideFront, 0, request.Source, request.MobileImportCaptureId);

            if (!string.IsNullOrEmpty(request.BackImagePath) && File.Exists(request.BackImagePath))
            {
                var backPath = _businessCardImageStore.SaveCropped(request.BackImagePath, created.Id, null);
                await _customerService.AddBusinessCardAsync(created.Id, backPath, SideBack, 1, request.Source, request.MobileImportCaptureId);
            }
        }

        // This is called on every import, whatever the industry values are; any handling of empty
        // values is left to CustomerService.
        await _customerService.AddIndustryTagsAsync(created.Id, request.IndustryTag, request.IndustryCategoryLabel);

        // Blank or whitespace-only entries in Needs and Hobbies are skipped one by one, so a list
        // like ["", "DX"] adds only the DX tag.
        foreach (var need in request.Needs)
        {
            if (!string.IsNullOrWhiteSpace(need))
            {
                await _customerService.AddTagAsync(created.Id, need, TagCategory.Needs);
            }
        }

        foreach (var hobby in request.Hobbies)
        {
            if (!string.IsNullOrWhiteSpace(hobby))
            {
                await _customerService.AddTagAsync(created.Id, hobby, TagCategory.Hobby);
            }
        }

        // The event link gets the same contact date that is stored as LastContactedAt.
        if (request.EventId.HasValue)
        {
            await _eventService.LinkCustomerAsync(created.Id, request.EventId.Value, request.ContactDate);
        }

        return new CardImportResult(created.Id, WasCreated: true);
    }

    private async Task<CardImportResult> ImportToExistingCustomerAsync(CardImportRequest request, int existingCustomerId)
    {
        // These are the same image, tag and event steps as the new path, but they are added on top
        // of whatever the customer already has.
        if (!string.IsNullOrEmpty(request.FrontImagePath) && File.Exists(request.FrontImagePath))
        {
            var frontPath = _businessCardImageStore.SaveCropped(request.FrontImagePath, existingCustomerId, request.FrontBox);
            await _customerService.AddBusinessCardAsync(existingCustomerId, frontPath, SideFront, 0, request.Source, request.MobileImportCaptureId);

            if (!string.IsNullOrEmpty(request.BackImagePath) && File.Exists(request.BackImagePath))
            {
                var backPath = _businessCardImageStore.SaveCropped(request.BackImagePath, existingCustomerId, null);
                await _customerService.AddBusinessCardAsync(existingCustomerId, backPath, SideBack, 1, request.Source, request.MobileImportCaptureId);
            }
        }

        await _customerService.AddIndustryTagsAsync(existingCustomerId, request.IndustryTag, request.IndustryCategoryLabel);

        foreach (var need in request.Needs)
        {
            if (!string.IsNullOrWhiteSpace(need))
            {
                await _customerService.AddTagAsync(existingCustomerId, need, TagCategory.Needs);
            }
        }

        foreach (var hobby in request.Hobbies)
        {
            if (!string.IsNullOrWhiteSpace(hobby))
            {
                await _customerService.AddTagAsync(existingCustomerId, hobby, TagCategory.Hobby);
            }
        }

        if (request.EventId.HasValue)
        {
            await _eventService.LinkCustomerAsync(existingCustomerId, request.EventId.Value, request.ContactDate);
        }

        // This runs last, so the last-contacted date moves only after every earlier await has
        // completed without throwing.
        await _customerService.UpdateLastContactedAtAsync(existingCustomerId, request.ContactDate);

        return new CardImportResult(existingCustomerId, WasCreated: false);
    }

    /// <summary>
    /// Maps the draft's flat text fields onto a new, unsaved Customer. Email and phone text are
    /// comma-separated lists, and SNS accounts come from fixed per-service fields plus two
    /// free-form lists.
    /// </summary>
    private static Customer BuildCustomer(CustomerDraft draft)
    {
        var customer = new Customer
        {
            LastName = draft.LastName,
            FirstName = draft.FirstName,
            LastNameKana = draft.LastNameKana,
            FirstNameKana = draft.FirstNameKana,
            Company = draft.Company,
            Title = draft.Title,
            Address = draft.Address,
            Prefecture = draft.Prefecture,
            City = draft.City,
            WebUrl = draft.WebUrl,
            Region = draft.Region,
            AssignedTo = draft.AssignedTo,
            Segment = draft.Segment,
        };

        var emails = draft.Emails.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
        for (var i = 0; i < emails.Length; i++)
        {
            customer.EmailAddresses.Add(new EmailAddress { Value = emails[i], IsPrimary = i == 0 });
        }

        var phones = draft.Phones.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
        for (var i = 0; i < phones.Length; i++)
        {
            customer.PhoneNumbers.Add(new PhoneNumber { Value = phones[i] });
        }

        // The fixed SNS fields are added whenever they are non-empty, and they go in before the
        // extra lists so the duplicate checks below compare against them too.
        if (!string.IsNullOrEmpty(draft.SnsLine))
        {
            customer.SnsAccounts.Add(new SnsAccount { Kind = SnsKind.Line, HandleOrUrl = draft.SnsLine });
        }
        if (!string.IsNullOrEmpty(draft.SnsFacebook))
        {
            customer.SnsAccounts.Add(new SnsAccount { Kind = SnsKind.Facebook, HandleOrUrl = draft.SnsFacebook });
        }
        if (!string.IsNullOrEmpty(draft.SnsInstagram))
        {
            customer.SnsAccounts.Add(new SnsAccount { Kind = SnsKind.Instagram, HandleOrUrl = draft.SnsInstagram });
        }
        if (!string.IsNullOrEmpty(draft.SnsYouTube))
        {
            customer.SnsAccounts.Add(new SnsAccount { Kind = SnsKind.YouTube, HandleOrUrl = draft.SnsYouTube });
        }
        if (!string.IsNullOrEmpty(draft.SnsTwitter))
        {
            customer.SnsAccounts.Add(new SnsAccount { Kind = SnsKind.Twitter, HandleOrUrl = draft.SnsTwitter });
        }
        if (!string.IsNullOrEmpty(draft.SnsLinkedIn))
        {
            customer.SnsAccounts.Add(new SnsAccount { Kind = SnsKind.LinkedIn, HandleOrUrl = draft.SnsLinkedIn });
        }

        // An extra entry is skipped if it is blank or if the same kind with the same handle,
        // ignoring case, is already present, including from an earlier extra. For example, a
        // Facebook extra "Taro" next to a fixed SnsFacebook of "taro" is dropped.
        foreach (var extra in draft.AdditionalSns)
        {
            if (string.IsNullOrWhiteSpace(extra.HandleOrUrl)
                || customer.SnsAccounts.Any(s => s.Kind == extra.Kind && string.Equals(s.HandleOrUrl, extra.HandleOrUrl, StringComparison.OrdinalIgnoreCase)))
            {
                continue;
            }
            customer.SnsAccounts.Add(new SnsAccount { Kind = extra.Kind, HandleOrUrl = extra.HandleOrUrl });
        }

        // Only entries the filter accepts are kept, and they are always stored as kind Other. The
        // duplicate check looks only at accounts that are already of kind Other.
        foreach (var other in draft.SnsOthers)
        {
            if (!SnsOtherEntryFilter.IsWorthStoring(other))
            {
                continue;
            }
            // Normalized once, and the dedup re-check uses the same normalized form — otherwise a
            // duplicate delivered in a different shape (e.g. "HTTPS://X/Y") would slip past the
            // check yet still fold to the same normalized URL, storing two rows that look identical.
            var normalized = SnsOtherEntryFilter.Normalize(other);
            if (customer.SnsAccounts.Any(s => s.Kind == SnsKind.Other
                && string.Equals(s.HandleOrUrl, normalized, StringComparison.OrdinalIgnoreCase)))
            {
                continue;
            }
            customer.SnsAccounts.Add(new SnsAccount { Kind = SnsKind.Other, HandleOrUrl = normalized });
        }

        return customer;
    }
}
