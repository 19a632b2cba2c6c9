/*
 * Soft-deletes one winners list of a publisher together with its winners by marking each with one
 * UTC time and saving once, so no rows are removed.
 */
using MediatR;
using Core.Exceptions;
using Core.Storage.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore;
using PublisherBackend.Storage;

namespace PublisherBackend.CustomerRating.Management.WinnersList.Delete;

public sealed record Command(Guid WinnersListId, Guid PublisherId) : IRequest;

public class CommandHandler : AsyncRequestHandler<Command>
{
    private readonly PublisherBackendDbContext _dbContext;
    
    public CommandHandler(PublisherBackendDbContext dbContext)
    {
        _dbContext = dbContext;
    }

    protected override async Task Handle(Command request, CancellationToken cancellationToken)
    {
        var now = DateTime.UtcNow;
        // Matching both id and publisher means a list owned by another publisher, or one left out
        // by NotDeleted, yields null and so a NotFoundException.
        var winnersList = await _dbContext.WinnersLists
            .NotDeleted()
            .Include(x => x.Winners)
            .Where(x => x.Id == request.WinnersListId
                        && x.PublisherId == request.PublisherId)
            .FirstOrDefaultAsync(cancellationToken);

        var entity = winnersList ?? throw new NotFoundException();

        // One captured time gives the list and all its winners equal DeletedAt values.
        entity.DeletedAt = now;
        if (entity.Winners is not null && entity.Winners.Any())
        {
            foreach (var winner in entity.Winners)
            {
                winner.DeletedAt = now;
            }
        }
        
        await _dbContext.SaveChangesAsync(cancellationToken);
    }
}
