/*
 * Returns one page of a publisher's winners list, ordered by Range, plus an optional entry for the
 * requesting customer. It first requires the list to exist, not be deleted and be active. It then
 * builds one filtered query that serves both the total count and the page. An optional search
 * combines customer ids from a mediator query with a LIKE on the masked id. First names for the
 * page rows and the current customer come from a single mediator call and are joined in memory.
 */
using Core.Contracts;
using Core.Exceptions;
using MediatR;
using Microsoft.EntityFrameworkCore;
using PublisherBackend.CustomerManagement.Contracts.GetCustomers;
using PublisherBackend.CustomerManagement.Contracts.GetCustomers.MatchesCustomersIds;
using PublisherBackend.CustomerRating.Dto;
using PublisherBackend.CustomerRating.Management.Winners.Helpers;
using PublisherBackend.CustomerRating.Management.Winners.RetrievePublicCustomerId;
using PublisherBackend.Storage;
using ResultElement = PublisherBackend.CustomerManagement.Contracts.GetCustomers.ResultElement;
using Core.Storage.EntityFrameworkCore;

namespace PublisherBackend.CustomerRating.Winner.GetPage;

public class QueryHandler : IRequestHandler<Query, ResultElement<Dto.Winner>>
{
    private readonly PublisherBackendDbContext _dbContext;
    private readonly IMediator _mediator;

    public QueryHandler(PublisherBackendDbContext dbContext, IMediator mediator)
    {
        _dbContext = dbContext;
        _mediator = mediator;
    }

    public async Task<ResultElement<Dto.Winner>> Handle(Query request, CancellationToken cancellationToken)
    {
        var winnersList = await _dbContext
            .WinnersLists
            .NotDeleted()
            .AsNoTracking()
            .FirstOrDefaultAsync(x => x.Id == request.WinnersListId && x.PublisherId == request.PublisherId,
                cancellationToken);
        
        // An inactive list throws the same NotFoundException as a missing one, so callers cannot
        // tell the two apart.
        if (winnersList is null || !winnersList.IsActive)
        {
            throw new NotFoundException();
        }
        
        // Ordering by Range before Skip/Take keeps pages consistent between requests; nothing runs
        // against the database until CountAsync.
        var commonQuery = _dbContext
            .Winners
            .NotDeleted()
            .AsNoTracking()
            .OrderBy(x => x.Range)
            .Where(x => x.WinnersListId == request.WinnersListId && x.PublisherId == request.PublisherId);
        
        if (!string.IsNullOrEmpty(request.CustomerFirstNameOrCustomerIdContainsSubstring))
        {
            var matchesCustomersIds = await _mediator.Send(new CustomerManagement.Contracts.GetCustomers.MatchesCustomersIds.Query(request.PublisherId, request.CustomerFirstNameOrCustomerIdContainsSubstring.Trim()), cancellationToken);
            // A row matches if its CustomerId came back from the search or its MaskedCustomerId
            // contains the lowered, trimmed text. For example, " Ab " becomes the pattern "%ab%".
            commonQuery = commonQuery.Where(x => matchesCustomersIds.Contains(x.CustomerId) || EF.Functions.Like(x.MaskedCustomerId, $"%{request.CustomerFirstNameOrCustomerIdContainsSubstring.ToLower().Trim()}%"));
        }

        // Counted before paging, so TotalCount covers every match rather than just the returned
        // page.
        var totalCount = await commonQuery.CountAsync(cancellationToken);

        var (page, pageCount) = request.GetNormalizedValues();
        // Page is zero-based: page 2 with pageCount 30 skips 60 rows and takes 30.
        commonQuery = commonQuery.Skip((int)page * (int)pageCount).Take((int)pageCount);

        var winners = await commonQuery.ToListAsync(cancellationToken);

        var customerIds = winners.Select(x => x.CustomerId).ToList();
        // The current customer's entry is built only when the list enables it and a
        // CurrentCustomerId was supplied.
        var displayCurrentWinner = winnersList.DisplayWinnerCurrentPosition && !string.IsNullOrEmpty(request.CurrentCustomerId);
        if (displayCurrentWinner)
        {
            // Appended so that one customer lookup serves both the page rows and the current
            // customer.
            customerIds.Add(request.CurrentCustomerId);
        }

        var customersInfos = await _mediator.Send(new CustomerManagement.Contracts.GetCustomers.Query(
            request.PublisherId,
            CustomersIds: customerIds
        ), cancellationToken);
        
        var winner = default(Dto.Winner);

        if (displayCurrentWinner)
        {
            // Looked up separately because the current customer may be off this page or excluded
            // by the search filter.
            var dbWinner = await _dbContext.Winners.NotDeleted().FirstOrDefaultAsync(x => x.WinnersListId == request.WinnersListId && x.PublisherId == request.PublisherId && x.CustomerId == request.CurrentCustomerId, cancellationToken);

            var currentCustomerManagement = customersInfos?.FirstOrDefault(i => i.CustomerId == request.CurrentCustomerId);
            
            if (dbWinner is not null)
            {
                winner = new Dto.Winner(dbWinner, winnersList, currentCustomerManagement?.FirstName);
            }
            else
            {
                // With no winner row, a public id is fetched and masked with the list's RegexMask
                // to fill an EmptyWinner.
                var publicId = await _mediator.Send(new Management.Winners.RetrievePublicCustomerId.Query(request.PublisherId, request.CurrentCustomerId, winnersList.CustomerIdentifier));
                
                winner = new EmptyWinner
                {
                    MaskedCustomerId = publicId.Value.MatchCustomerId(winnersList.RegexMask),
                    FirstName = currentCustomerManagement?.FirstName
                };
            }
        }


        // CurrentWinner stays null when the entry is not displayed. Names are matched by
        // CustomerId, so a customer missing from the lookup gets a null FirstName.
        return new ResultElement<Dto.Winner>
        {
            TotalCount = (uint)totalCount,
            CurrentWinner = winner,
            Items = winners
                .Select(x => new Dto.Winner(x, winnersList, customersInfos?.FirstOrDefault(i => i.CustomerId == x.CustomerId)?.FirstName))
                .ToList()
        };
    }
}
