/*
 * Returns one page of a publisher's winners lists that are not deleted, optionally only active
 * ones, sorted by update or creation time. The handler reads without change tracking, filters,
 * orders, counts all matches, then pages the query and maps each row to a WinnersList.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Core.Contracts;
using Core.Storage.EntityFrameworkCore;
using MediatR;
using PublisherBackend.CustomerRating.Dto;
using PublisherBackend.Storage;
using Microsoft.EntityFrameworkCore;

namespace PublisherBackend.CustomerRating.WinnersLists.GetPage;

public partial class QueryHandler : IRequestHandler<Query, PageableReadOnlyCollection<WinnersList>>
{
    private readonly PublisherBackendDbContext _dbContext;

    public QueryHandler(PublisherBackendDbContext dbContext)
    {
        _dbContext = dbContext;
    }

    public async Task<PageableReadOnlyCollection<WinnersList>> Handle(
        Query request,
        CancellationToken cancellationToken)
    {
        IQueryable<Storage.Models.DbWinnersList> query = _dbContext
            .WinnersLists
            .AsNoTracking()
            .NotDeleted()
            .Where(x => x.PublisherId == request.PublisherId);

        // Any modifier other than All keeps only active lists.
        if (request.VisibilityModifier != Storage.Models.VisibilityModifierType.All)
        {
            query = query.Where(x => x.IsActive);
        }

        // Any sort value other than UpdatedAt orders by CreatedAt, and the order is ascending
        // unless the direction is Desc.
        query = request.SortBy switch
        {
            Query.SortType.UpdatedAt => request.SortDirection is SortDirectionType.Desc
                ? query.OrderByDescending(x => x.UpdatedAt)
                : query.OrderBy(x => x.UpdatedAt),
            _ => request.SortDirection is SortDirectionType.Desc
                ? query.OrderByDescending(x => x.CreatedAt)
                : query.OrderBy(x => x.CreatedAt)
        };

        // Counted before Skip and Take, so TotalCount covers every matching list rather than this
        // page alone.
        var totalCount = await query.CountAsync(cancellationToken);
        var (page, count) = request.GetNormalizedValues();
        // The page number is zero-based here: page 2 with a count of 30 skips 60 rows and takes
        // 30.
        query = query.Skip((int)(page * count)).Take((int)count);
        return new PageableReadOnlyCollection<WinnersList>
        {
            Items = await query
                .Select(x => new WinnersList(x))
                .ToListAsync(cancellationToken: cancellationToken),
            TotalCount = (uint)totalCount
        };
    }
}
