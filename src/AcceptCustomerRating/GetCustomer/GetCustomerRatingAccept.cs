/*
 * Answers a MediatR query for one customer's entry in a rating accept, scoped to the publisher.
 * Handle loads the accept with its rating and undeleted campaign links, then looks for a stored
 * customer row. If one is found, the identifier shown is taken from the customer's registration
 * according to the rating's identifier type. If none is found, it sums the promo-document cashback
 * of those campaigns within the accept's time window and returns that total without saving it.
 */
using Core.Exceptions;
using MediatR;
using Microsoft.EntityFrameworkCore;
using PublisherBackend.Storage;
using PublisherBackend.Storage.Models;

namespace PublisherBackend.CustomerRating.AcceptCustomerRating.GetCustomer;

/// <summary>
/// Request to receive customer-accept-rating
/// </summary>
public sealed record Query(Guid RatingAcceptId, Guid PublisherId, string CustomerId) : IRequest<CustomerRating>
{
}

/// <summary>
/// Make requests to the database
/// </summary>
public partial class QueryHandler : IRequestHandler<Query, CustomerRating>
{
    private PublisherBackendDbContext _dbContext;

    public QueryHandler(PublisherBackendDbContext dbContext)
    {
        _dbContext = dbContext;
    }

    /// <summary>
    /// The customer's stored row of the live rating period, shown by the rating's identifier type
    /// and mask; without one, an unsaved row with the cashback of the rating's live campaigns in
    /// the period.
    /// </summary>
    public async Task<CustomerRating> Handle(Query request, CancellationToken cancellationToken)
    {
        // Matching on both the accept id and the publisher id means another publisher's accept
        // throws NotFoundException, just like a missing one. Only campaign links with a null
        // DeletedAt are loaded, so the cashback sum below ignores removed campaigns.
        var ratingAccept = await _dbContext.RatingAccepts
                               .AsNoTracking()
                               .NotDeleted()
                               .Include(x => x.Rating)
                               .ThenInclude(x => x.RatingCampaigns.Where(c => c.DeletedAt == null))
                               .FirstOrDefaultAsync(x => x.Id == request.RatingAcceptId && x.PublisherId == request.PublisherId,
                                   cancellationToken)
                           ?? throw new NotFoundException();
        var rating = ratingAccept.Rating;

        // When several rows match, ordering by Range picks the one with the lowest range.
        // CustomerRegistration is included because the identifier lookup below reads it.
        var customer = await _dbContext.RatingAcceptCustomers
            .AsNoTracking()
            .Include(x => x.CustomerRegistration)
            .OrderBy(x => x.Range)
            .FirstOrDefaultAsync(x => x.RatingAcceptId == request.RatingAcceptId && x.PublisherId == request.PublisherId &&
                                      x.CustomerId == request.CustomerId, cancellationToken);
        if (customer != null)
        {
            return new CustomerRating(customer,
                GetRequiredCustomerIdType(rating.CustomerIdentifier, customer.CustomerRegistration!), rating.RegexMask);
        }

        var amount = await GetScansCashbackSum(rating.EntryDate, ratingAccept.StartedAt, ratingAccept.FinishedAt,
            rating.RatingCampaigns.Select(x => x.CampaignId).ToList());
        // Id stays Guid.Empty and Range stays 0 in this result, because this constructor sets
        // neither.
        return new CustomerRating(ratingAccept.Id, request.CustomerId, amount, rating.RegexMask);
    }

    private async Task<long> GetScansCashbackSum(EntryDateType entryDate,
        DateTime startedAt, DateTime finishedAt, ICollection<Guid> campaignsIds)
    {
        var documents = _dbContext
            .DocumentsPromo
            .Where(x => campaignsIds.Contains(x.CampaignId))
            .Select(x => new
            {
                DocumentDateTime = x.Scan.ExpectedDocumentDate,
                ScanDateTime = x.Scan.CreatedAt,
                x.Cashback
            });

        // Both bounds are strict. For a window of 10:00 to 12:00, a document at 11:59 counts, but
        // one at exactly 10:00 or 12:00 does not. Any entry-date type other than DocumentDateTime
        // filters on the scan's creation time.
        var sum = entryDate == EntryDateType.DocumentDateTime
            ? await documents
                .Where(x => startedAt < x.DocumentDateTime)
                .Where(x => x.DocumentDateTime < finishedAt)
                .SumAsync(x => x.Cashback, cancellationToken: CancellationToken.None)
            : await documents
                .Where(x => startedAt < x.ScanDateTime)
                .Where(x => x.ScanDateTime < finishedAt)
                .SumAsync(x => x.Cashback, cancellationToken: CancellationToken.None);

        return sum;
    }

    private string GetRequiredCustomerIdType(CustomerIdentifierType identifierType, CustomerRegistration customerRegistration)
    {
        // For Phone, code and number are concatenated: code "+1" with number "5550100" gives
        // "+15550100". Every type other than Phone or Email falls back to the registration's own
        // CustomerId.
        var customerId = identifierType switch
        {
            CustomerIdentifierType.Phone => customerRegistration.PhoneCode + customerRegistration.PhoneNumber,
            CustomerIdentifierType.Email => customerRegistration.Email,
            _ => customerRegistration.CustomerId
        };

        return customerId;
    }
}
