/*
 * Edits a winner in a manual winners list and returns it as a DTO. The handler first reads the
 * winner and its list without tracking, to check that the winner exists and to read the list type.
 * It rejects requests that name both neighbours and passes any reordering to the UpdateRang
 * command through the mediator. It then reads the winner again as a tracked entity, overwrites its
 * fields, saves, and looks up the customer's first name for the result.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Core.Storage.EntityFrameworkCore;
using FluentValidation;
using MediatR;
using Microsoft.EntityFrameworkCore;
using PublisherBackend.CustomerManagement.Contracts.GetCustomers;
using PublisherBackend.CustomerRating.Dto;
using PublisherBackend.CustomerRating.Management.Winners.UpdateRang;
using PublisherBackend.CustomerRating.Management.WinnersList;
using PublisherBackend.Storage;
using PublisherBackend.Storage.Models;

namespace PublisherBackend.CustomerRating.Management.Winners.Edit;

public sealed class CommandHandler : IRequestHandler<Command, Dto.Winner>
{
    private PublisherBackendDbContext _dbContext;
    private IMediator _mediator;

    public CommandHandler(PublisherBackendDbContext dbContext, IMediator mediator)
    {
        _dbContext = dbContext;
        _mediator = mediator;
    }

    public async Task<Dto.Winner> Handle(Command request, CancellationToken cancellationToken)
    {
        var storedWinner = await _dbContext.Winners.NotDeleted().AsNoTracking()
            .Include(x => x.WinnersList).FirstOrDefaultAsync(
                x => x.Id == request.WinnerId && x.PublisherId == request.PublisherId, cancellationToken);

        var winnersList = storedWinner?.WinnersList;
        if (winnersList == null)
        {
            // not found exception
            throw new Core.Exceptions.NotFoundException();
        }

        // Lists of any other type are locked against editing and fail with the isBlocked code.
        if (winnersList.Type != WinnerListType.Manual)
        {
            throw new ValidationException(
            [
                new FluentValidation.Results.ValidationFailure("@", "isBlocked")
            ]);
        }


        // Giving both BeforeId and AfterId is invalid; giving neither leaves the position
        // untouched.
        if (request.AfterId != null || request.BeforeId != null)
        {
            if (request.AfterId != null)
            {
                if (request.BeforeId != null)
                {
                    throw new ValidationException(
                    [
                        new FluentValidation.Results.ValidationFailure("@", Constants.ErrorCodes.InvalidValue)
                    ]);
                }
            }

            await _mediator.Send(new Management.Winners.UpdateRang.Command(winnersList.Id, request.WinnerId,
                request.BeforeId, request.AfterId));
        }

        // The winner is read again, tracked this time, after any reordering, so that
        // SaveChangesAsync saves the changes below.
        var winner = await _dbContext.Winners.NotDeleted().FirstOrDefaultAsync(
            x => x.Id == request.WinnerId && x.PublisherId == request.PublisherId, cancellationToken);
        // Request values are copied as given, so a null CurrentValue or PrizeName clears the
        // stored value.
        winner.CurrentValue = request.CurrentValue;
        winner.PrizeName = request.PrizeName;
        winner.Description = request.Description;
        winner.UpdatedAt = DateTime.UtcNow;
        await _dbContext.SaveChangesAsync(cancellationToken);

        // A missing customer gives a null first name rather than an error.
        var customer = (await _mediator.Send(new PublisherBackend.CustomerManagement.Contracts.GetCustomers.Query(request.PublisherId, [winner.CustomerId]),
            cancellationToken))?.FirstOrDefault();

        return new Dto.Winner(winner, winnersList, customer?.FirstName, true);
    }
}
