/*
 * Returns one page of the customer rows under a publisher's rating acceptance, hiding rows past
 * the rating's NumberOfLinesToShow limit. Handle first loads the acceptance with its rating and
 * checks that the rating's visibility allows this request. It then counts and pages the
 * acceptance's customer rows by Range. Each row is projected into a CustomerRating that carries
 * the identifier the rating asks for and the rating's RegexMask.
 */
using Core.Contracts;
using Core.Exceptions;
using MediatR;
using Core.Storage.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore;
using PublisherBackend.Storage;
using PublisherBackend.Storage.Models;

namespace PublisherBackend.CustomerRating.AcceptCustomerRating.GetPage;

public partial class QueryHandler : IRequestHandler<Query, PageableReadOnlyCollection<CustomerRating>>
{
    private readonly PublisherBackendDbContext _dbContext;

    public QueryHandler(PublisherBackendDbContext dbContext)
    {
        _dbContext = dbContext;
    }

    public async Task<PageableReadOnlyCollection<CustomerRating>> Handle(Query request,
        CancellationToken cancellationToken)
    {
        // Matching on both id and PublisherId means another publisher's acceptance, or a deleted
        // one, gives the same NotFoundException as a missing id.
        var ratingAccept = await _dbContext.RatingAccepts
            .AsNoTracking()
            .NotDeleted()
            .Include(x => x.Rating)
            .FirstOrDefaultAsync(
                x => x.Id == request.RatingAcceptId && x.PublisherId == request.PublisherId,
                cancellationToken)
                           ?? throw new NotFoundException();

        // Private ratings are always hidden, and Created ratings are shown only when the request
        // also asks for Created.
        if (ratingAccept.Rating.VisibilityModifier == VisibilityModifierType.Private ||
            (ratingAccept.Rating.VisibilityModifier == VisibilityModifierType.Created &&
             request.VisibilityModifier != VisibilityModifierType.Created))
        {
            throw new NotFoundException();
        }

        // Ordering by Range before Skip/Take fixes which rows fall on each page.
        var ratingAcceptCustomersQuery = _dbContext.RatingAcceptCustomers
            .AsQueryable()
            .AsNoTracking()
            .Include(x => x.CustomerRegistration)
            .OrderBy(x => x.Range)
            .Where(x => x.RatingAcceptId == request.RatingAcceptId && x.PublisherId == request.PublisherId);

        // The count runs before Skip/Take, so it covers every row of the acceptance.
        var count = await ratingAcceptCustomersQuery.CountAsync(cancellationToken);
        var (page, pageCount) = request.GetNormalizedValues();
        ratingAcceptCustomersQuery = ratingAcceptCustomersQuery
            .Skip((int)(page * pageCount))
            .Take(CalculateTakeCount((int)page, (int)pageCount, ratingAccept.Rating.NumberOfLinesToShow));

        // The limit caps the reported total, so with 25 lines to show and 40 rows the total is 25.
        var totalPages = Math.Min(ratingAccept.Rating.NumberOfLinesToShow, count);

        var result = await ratingAcceptCustomersQuery
            .Select(x => new CustomerRating(x,
                GetRequiredCustomerIdType(x.Accept.Rating.CustomerIdentifier, x.CustomerRegistration),
                ratingAccept.Rating.RegexMask))
            .ToListAsync(cancellationToken);

        return new PageableReadOnlyCollection<CustomerRating>(totalPages, result);
    }

    /// <summary>
    /// Any identifier type other than Email or PhoneNumber falls back to CustomerId, and a phone
    /// number is the code and number joined with no separator.
    /// </summary>
    private static string GetRequiredCustomerIdType(CustomerIdentifierType identifierType,
        CustomerRegistration customerRegistration)
    {
        return identifierType switch
        {
            CustomerIdentifierType.Email => customerRegistration.Email,
            CustomerIdentifierType.PhoneNumber => $"{customerRegistration.PhoneCode}{customerRegistration.PhoneNumber}",
            _ => customerRegistration.CustomerId
        };
    }

    /// <summary>
    /// With 25 lines to show and pages of 10, page 2 takes 25 - 20 = 5 rows, and page 3 gives -5,
    /// which is clamped to 0.
    /// </summary>
    private int CalculateTakeCount(int page, int pageCount, int numberOfLinesToShow)
    {
        if (page * pageCount + pageCount <= numberOfLinesToShow)
        {
            return pageCount;
        }

        var lengthDiff = numberOfLinesToShow - page * pageCount;
        return lengthDiff >= 0 ? lengthDiff : 0;
    }
}
