/*
 * Updates the name, active flag and four display flags of one publisher's winners list, stamps
 * UpdatedAt, saves, and returns the result as a Dto.WinnersList.
 */
using MediatR;
using PublisherBackend.CustomerRating.Dto;
using PublisherBackend.Storage;
using Core.Exceptions;
using Core.Storage.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore;

namespace PublisherBackend.CustomerRating.Management.WinnersList.Edit;

public sealed record Command(
    Guid Id,
    Guid PublisherId,
    string Name,
    bool IsActive,
    bool DisplayWinnerCurrentPosition,
    bool DisplayWinnerCurrentValue,
    bool DisplayWinnerPrizeName,
    bool DisplayWinnerPrizeDescription) : IRequest<Dto.WinnersList>;

public sealed class CommandHandler : IRequestHandler<Command, Dto.WinnersList>
{
    private readonly PublisherBackendDbContext _dbContext;
    
    public CommandHandler(PublisherBackendDbContext dbContext)
    {
        _dbContext = dbContext;
    }
    
    public async Task<Dto.WinnersList> Handle(Command request, CancellationToken cancellationToken)
    {
        // The lookup is scoped to the publisher, so another publisher's id, or a list that
        // NotDeleted leaves out, ends in NotFoundException.
        var winnersList = await _dbContext.WinnersLists
            .NotDeleted()
            .Where(x => x.Id == request.Id
                        && x.PublisherId == request.PublisherId)
            .FirstOrDefaultAsync(cancellationToken);

        var entity = winnersList ?? throw new NotFoundException();

        // Every field is overwritten from the request, so a caller must send current values for
        // anything it means to keep; a false flag is written, not ignored.
        entity.Name = request.Name;
        entity.IsActive = request.IsActive;
        entity.DisplayWinnerPrizeName = request.DisplayWinnerPrizeName;
        entity.DisplayWinnerPrizeDescription = request.DisplayWinnerPrizeDescription;
        entity.DisplayWinnerCurrentValue = request.DisplayWinnerCurrentValue;
        entity.DisplayWinnerCurrentPosition = request.DisplayWinnerCurrentPosition;
        entity.UpdatedAt = DateTime.UtcNow;
        
        await _dbContext.SaveChangesAsync(cancellationToken);

        // The DTO is built from the tracked entity after saving, so it shows the values just
        // written.
        return new Dto.WinnersList(entity);
    }
}
