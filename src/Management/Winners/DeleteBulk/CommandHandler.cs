/*
 * Soft-deletes the selected winners in one publisher's winners list and renumbers the remaining
 * winners so their ranges stay consecutive from 1 in their old order. All changes are saved in one
 * SaveChangesAsync call.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using MediatR;
using Microsoft.EntityFrameworkCore;
using PublisherBackend.Storage;
using PublisherBackend.Storage.Models;
using Core.Extensions;
using Core.Exceptions;
using Core.Storage.EntityFrameworkCore;

namespace PublisherBackend.CustomerRating.Management.Winners.DeleteBulk;

public class CommandHandler : AsyncRequestHandler<Command>
{
    private readonly PublisherBackendDbContext _dbContext;

    public CommandHandler(PublisherBackendDbContext dbContext)
    {
        _dbContext = dbContext;
    }

    protected override async Task Handle(Command request, CancellationToken cancellationToken)
    {
        var currentTime = DateTime.UtcNow;
        var winners = await _dbContext.Winners
            .NotDeleted()
            .OrderBy(x => x.Range)
            .Where(x => x.PublisherId == request.PublisherId && x.WinnersListId == request.WinnersListId)
            .ToListAsync(cancellationToken);

        // A list with no live winners for this publisher is reported as not found, even when Ids
        // is empty.
        if (!winners.NotEmpty())
        {
            throw new NotFoundException();
        }

        // Example: ranges 1,2,3,4 with the second one deleted leave the others at 1,2,3; ids that
        // are not in the list are ignored.
        var range = 1;
        foreach (var winner in winners)
        {
            if (request.Ids.Contains(winner.Id))
            {
                winner.DeletedAt = currentTime;
            }
            else
            {
                winner.Range = range;
                winner.UpdatedAt = currentTime;
                range++;
            }
        }
        _dbContext.Winners.UpdateRange(winners);
        await _dbContext.SaveChangesAsync(cancellationToken);
    }
}
