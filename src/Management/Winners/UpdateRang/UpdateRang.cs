/*
 * Moves one winner to a new position in a winners list and renumbers every other non-deleted
 * winner of that list. The handler first checks that exactly one neighbour id is given. It then
 * loads the list's winners in their current rank order and finds the winner being moved. Ranks are
 * then given out again from 1 in that order, and the moved winner is placed just after the
 * BeforeId winner or just before the AfterId winner. All changes are saved in one call.
 */
using Core.Exceptions;
using FluentValidation;
using MediatR;
using Microsoft.EntityFrameworkCore;
using PublisherBackend.Storage;
using PublisherBackend.Storage.Models;

namespace PublisherBackend.CustomerRating.Management.Winners.UpdateRang;

public sealed record Command(
    Guid WinnersListId,
    Guid WinnerToUpdateRangeId,
    Guid? BeforeId,
    Guid? AfterId
) : IRequest;

public sealed class CommandHandler : AsyncRequestHandler<Command>
{
    private readonly PublisherBackendDbContext _dbContext;

    public CommandHandler(PublisherBackendDbContext dbContext)
    {
        this._dbContext = dbContext;
    }

    protected override async Task Handle(Command request, CancellationToken cancellationToken)
    {
        new Validator().ValidateAndThrow(request);

        var winners = await this._dbContext.Winners.NotDeleted()
            .OrderBy(x => x.Range)
            .Where(x => x.WinnersListId == request.WinnersListId)
            .ToListAsync(cancellationToken);

        if (winners == null)
            throw new NotFoundException();
        
        // The moved winner must be a non-deleted member of this list, otherwise NotFoundException
        // is thrown.
        DbWinner winnerToUpdate = winners.FirstOrDefault(x => x.Id == request.WinnerToUpdateRangeId) ?? 
                                  throw new NotFoundException();

        // The moved winner is skipped by the loop and gets its rank only next to its matched
        // neighbour, so the remaining ranks close up around it; if neither id matches, it keeps
        // its old rank.
        var range = 1;
        
        foreach (var winner in winners)
        {
            if (winner != winnerToUpdate)
            {
                // Example: A=1, B=2, C=3, D=4; moving D with BeforeId A gives A=1, D=2, B=3, C=4.
                if (winner.Id == request.BeforeId)
                {
                    winner.Range = range;
                    
                    range++;
                    
                    winnerToUpdate.Range = range;
                }
                else if(winner.Id == request.AfterId)
                {
                    winnerToUpdate.Range = range;
                    
                    range++;
                    
                    winner.Range = range;
                }
                else
                {
                    winner.Range = range;
                }
                
                winner.UpdatedAt = DateTime.UtcNow;
                
                range++;
            }
        }

        await this._dbContext.SaveChangesAsync(cancellationToken);
    }
}

public class Validator : AbstractValidator<Command>
{
    public Validator()
    {
        // Exactly one of AfterId and BeforeId must be set; both or neither fails with
        // InvalidValue.
        this.RuleFor(r => new { r.AfterId, r.BeforeId })
            .Must(r => r.AfterId.HasValue != r.BeforeId.HasValue)
            .WithMessage(Constants.ErrorCodes.InvalidValue);
    }
}
