/*
 * Adds one winner to a manual winners list. Handle validates the request, loads the publisher's
 * list with soft-deleted ones treated as missing, and rejects lists of any other type. It then
 * resolves the customer's public identifier for the list's configured identifier kind and masks it
 * with the list's RegexMask. It saves the new row and finally looks up the customer so the
 * response can carry the first name. The winner is already saved when that last lookup runs.
 */
using Core.Exceptions;
using PublisherBackend.CustomerRating.Dto;
using FluentValidation;

using MediatR;
using Microsoft.EntityFrameworkCore;
using PublisherBackend.CustomerManagement.Contracts.GetCustomers;
using PublisherBackend.CustomerRating.Management.Winners.Helpers;
using PublisherBackend.CustomerRating.Management.WinnersList;
using PublisherBackend.Storage;
using PublisherBackend.Storage.Models;

namespace PublisherBackend.CustomerRating.Management.Winners.Create;

public sealed class CommandHandler : IRequestHandler<Command, Dto.Winner>
{
    private readonly PublisherBackendDbContext _dbContext;
    private readonly IMediator _mediator;

    public CommandHandler(PublisherBackendDbContext dbContext, IMediator mediator)
    {
        _dbContext      = dbContext;
        _mediator       = mediator;
    }

    public async Task<Dto.Winner> Handle(Command request, CancellationToken cancellationToken)
    {
        // The validator is given the mediator and the database context, so its rules can check
        // stored data and other services. Any failure throws ValidationException before the list
        // is loaded.
        await new Validator(_mediator, _dbContext).ValidateAndThrowAsync(request, cancellationToken);
  
        // Like the file import, soft-deleted lists are treated as missing.
        var winnersListSettings = await _dbContext.WinnersLists
            .NotDeleted()
            .FirstOrDefaultAsync(x => x.PublisherId == request.PublisherId && x.Id == request.WinnersListId, cancellationToken)
            ?? throw new NotFoundException();

        // The "@" key reports the error against the whole request rather than a single field.
        if (winnersListSettings.Type != WinnerListType.Manual)
        {
            throw new ValidationException(new List<FluentValidation.Results.ValidationFailure> { new("@", "notSupported") });
        }

        // The lookup uses the list's CustomerIdentifier, so the value that gets masked depends on
        // the list settings and not only on CustomerId.
        var collectMaskedResult = await _mediator.Send(new RetrievePublicCustomerId.Query(request.PublisherId, request.CustomerId, winnersListSettings.CustomerIdentifier), default);

        // A failed lookup is reported as a field error on CustomerId rather than as NotFound.
        if (!collectMaskedResult.IsSuccess)
        {
            throw new ValidationException(new List<FluentValidation.Results.ValidationFailure> { new(nameof(request.CustomerId), "unsupported") });
        }
        
        // One timestamp is shared, so CreatedAt equals UpdatedAt on creation.
        var now = DateTime.UtcNow;
        var entity = new DbWinner
        {
            Id           = Guid.NewGuid(),
            PublisherId  = request.PublisherId,
            WinnersListId = request.WinnersListId,
            CustomerId    = request.CustomerId,
            Range        = request.Range,
            CurrentValue = request.CurrentValue,
            MaskedCustomerId = collectMaskedResult.Value!.MatchCustomerId(winnersListSettings.RegexMask),
            PrizeName = request.PrizeName,
            Description = request.Description,
            CreatedAt    = now,
            UpdatedAt    = now
        };
        
        _dbContext.Winners.Add(entity);
        await _dbContext.SaveChangesAsync(cancellationToken);

        // This lookup is by CustomerId only and is used just for FirstName in the returned DTO.
        var customer = await _mediator.Send(new PublisherBackend.CustomerManagement.Contracts.GetCustomers.Query(request.PublisherId, new List<string> { request.CustomerId }, null), cancellationToken);

        var firstCustomer = customer.FirstOrDefault() ?? throw new NotFoundException();
        return new Dto.Winner(entity, winnersListSettings, firstCustomer.FirstName, true);
    }
}
