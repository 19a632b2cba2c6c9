/*
 * Counts a publisher's non-deleted ratings, then loads one page of them by creation time, each
 * with its live accepts and live campaign links plus their campaigns, and wraps the page with the
 * count.
 */
using Core.Contracts;
using MediatR;
using Microsoft.EntityFrameworkCore;
using PublisherBackend.Storage;

namespace PublisherBackend.CustomerRating.Rating.Get;

/// <summary>
/// Returns one page of the publisher's live ratings by creation time, with their live accept
/// periods and campaigns.
/// </summary>
public class QueryHandler : IRequestHandler<Query, PageableReadOnlyCollection<Dto.Rating>>
{
    private readonly PublisherBackendDbContext _dbContext;

    public QueryHandler(PublisherBackendDbContext dbContext)
    {
        _dbContext = dbContext;
    }

    public async Task<PageableReadOnlyCollection<Dto.Rating>> Handle(Query request, CancellationToken cancellationToken)
    {
        var ratings = _dbContext.Ratings
            .AsNoTracking()
            .NotDeleted()
            .Where(x => x.PublisherId == request.PublisherId);

        // The count is taken before paging, so it covers every page.
        var totalCount = await ratings.CountAsync(cancellationToken);
        var (page, pageCount) = request.Paging.GetNormalizedValues();
        // Skip is page times page size, so page 2 of size 10 skips 20 ratings. AsSplitQuery loads
        // the child collections in separate queries rather than one join that repeats each rating
        // per child row.
        var result = await ratings
            .OrderBy(x => x.CreatedAt)
            .Include(x => x.RatingAccepts.Where(a => a.DeletedAt == null))
            .Include(x => x.RatingCampaigns.Where(r => r.DeletedAt == null))
            .ThenInclude(x => x.Campaign)
            .Skip((int)(page * pageCount))
            .Take((int)pageCount)
            .AsSplitQuery()
            .ToListAsync(cancellationToken);

        return new PageableReadOnlyCollection<Dto.Rating>(totalCount, result.Select(x => new Dto.Rating(x)).ToList());
    }
}
