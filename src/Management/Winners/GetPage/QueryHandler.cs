/*
 * Returns one page of a publisher's winners, sorted by range, each joined with its list and the
 * customer's first name. The list is loaded first; if it is missing or deleted, an empty
 * collection returns without querying winners. Winners are counted before paging so the total
 * covers the whole list, then one page is fetched and the mediator looks up customers for just
 * those rows.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using PublisherBackend.CustomerManagement.Contracts.GetCustomers;
using PublisherBackend.CustomerRating.Dto;
using PublisherBackend.Storage;
using PublisherBackend.Storage.Models;
using Core.Contracts;
using Core.Storage.EntityFrameworkCore;

namespace PublisherBackend.CustomerRating.Management.Winners.GetPage;

public sealed class QueryHandler : IRequestHandler<Query, PageableReadOnlyCollection<Dto.Winner>>
{
    private readonly PublisherBackendDbContext _dbContext;
    private readonly IMediator _mediator;

    public QueryHandler(PublisherBackendDbContext dbContext, IMediator mediator)
    {
        _dbContext = dbContext;
        _mediator = mediator;
    }

    public async Task<PageableReadOnlyCollection<Dto.Winner>> Handle(
        Query request,
        CancellationToken cancellationToken)
    {
        var winnersList = await _dbContext.WinnersLists
            .NotDeleted()
            .AsNoTracking()
            .FirstOrDefaultAsync(
                x => x.Id == request.WinnersListId &&
                     x.PublisherId == request.PublisherId,
                cancellationToken);

        // Checking the list first keeps winners of a deleted or other publisher's list out of the
        // result.
        if (winnersList == null)
            return new PageableReadOnlyCollection<Dto.Winner>();
        
        var winners = _dbContext.Winners
            .AsNoTracking()
            .NotDeleted()
            .OrderBy(x => x.Range)
            .Where(x => x.WinnersListId == request.WinnersListId &&
                        x.PublisherId == request.PublisherId);

        var totalCount = await winners.CountAsync(cancellationToken);
        var (page, pageCount) = request.GetNormalizedValues();

        winners = winners
            .Skip((int)(page * pageCount))
            .Take((int)pageCount);

        var result = await winners.ToListAsync(cancellationToken);

        var customersInfos = await _mediator.Send(new PublisherBackend.CustomerManagement.Contracts.GetCustomers.Query(
            request.PublisherId, result.Select(x => x.CustomerId).ToList(), null), cancellationToken);
        return new PageableReadOnlyCollection<Dto.Winner>(
            (uint)totalCount,
            result
                .Select(x => new Dto.Winner(
                    x,
                    winnersList,
                    customersInfos?.FirstOrDefault(i => i.CustomerId == x.CustomerId)?.FirstName,
                    true))
                .ToList());
    }
}
