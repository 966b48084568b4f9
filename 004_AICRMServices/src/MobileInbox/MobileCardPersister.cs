/*
 * Saves one read business card from the phone as a new customer, through the same card import the
 * import wizard uses, with the card images taken from the work copy and the capture id recorded on
 * them. The phone's hints are added on top: the meeting date (else the capture date) becomes the
 * contact date, the tags become general tags and the note goes into the customer's memo.
 */
using AI_CRM.Core.Domain.Enums;
using AI_CRM.Core.Domain.Import;
using AI_CRM.Core.Interfaces.MobileInbox;
using AI_CRM.Core.MobileInbox.Import;
using AI_CRM.Core.Services;

namespace AI_CRM.Services.MobileInbox;

/// <summary>Persists an analysed mobile capture as a customer with its card images.</summary>
public sealed class MobileCardPersister : IMobileCardPersister
{
    /// <summary>Source recorded on the card images.</summary>
    private const string SourceMobile = "mobile";

    private readonly CustomerCardImportService _cardImport;
    private readonly CustomerService _customers;

    public MobileCardPersister(CustomerCardImportService cardImport, CustomerService customers)
    {
        _cardImport = cardImport;
        _customers = customers;
    }

    /// <inheritdoc />
    public async Task<CardImportResult> PersistAsync(string captureId, MobileAnalysisEnvelope envelope, string frontImagePath, string? backImagePath)
    {
        var card = envelope.Card ?? throw new InvalidOperationException("名刺の読み取り結果がありません。");
        var result = await _cardImport.ImportAsync(new CardImportRequest
        {
            Customer = new CustomerDraft
            {
                LastName = card.LastName,
                FirstName = card.FirstName,
                LastNameKana = card.LastNameKana,
                FirstNameKana = card.FirstNameKana,
                Company = card.Company,
                Title = card.Title,
                Address = card.Address,
                Prefecture = card.Prefecture,
                City = card.City,
                WebUrl = card.Url,
                Emails = string.Join(", ", card.Emails),
                Phones = string.Join(", ", card.Phones),
                SnsLine = card.Sns.Line ?? "",
                SnsFacebook = card.Sns.Facebook ?? "",
                SnsInstagram = card.Sns.Instagram ?? "",
                SnsYouTube = card.Sns.YouTube ?? "",
                SnsTwitter = card.Sns.Twitter ?? "",
                SnsLinkedIn = card.Sns.LinkedIn ?? "",
                SnsOthers = [.. card.Sns.Others],
            },
            FrontImagePath = frontImagePath,
            FrontBox = card.Box,
            BackImagePath = backImagePath,
            IndustryTag = card.Industry,
            IndustryCategoryLabel = card.IndustryCategory,
            ContactDate = envelope.Hints.MeetingDate ?? envelope.CapturedAt?.ToLocalTime().Date ?? DateTime.Today,
            MobileImportCaptureId = captureId,
            Source = SourceMobile,
        });

        foreach (var tag in envelope.Hints.Tags)
        {
            await _customers.AddTagAsync(result.CustomerId, tag, TagCategory.General);
        }

        if (envelope.Hints.Note is { } note && await _customers.GetCustomerByIdAsync(result.CustomerId) is { } customer)
        {
            customer.Memo = string.IsNullOrEmpty(customer.Memo) ? note : customer.Memo + "\n" + note;
            await _customers.UpdateCustomerAsync(customer);
        }

        return result;
    }
}
