/*
 * Validates a winner creation. CustomerId must be non-empty and reported as existing for the
 * request's publisher by a CheckCustomersExist query sent through MediatR, failing with "notFound"
 * otherwise. Range must not already be held by a live winner of the same publisher and winners
 * list, failing with the invalid value code.
 */
using FluentValidation;
using MediatR;
using Microsoft.EntityFrameworkCore;
using PublisherBackend.CustomerManagement.Contracts.CheckCustomersExist;
using PublisherBackend.Storage;

namespace PublisherBackend.CustomerRating.Management.Winners.Create;

public class Validator : AbstractValidator<Command>
{
    public Validator(IMediator mediator, PublisherBackendDbContext dbContext)
    {
        RuleFor(r => r.CustomerId).NotEmpty().WithMessage(Constants.ErrorCodes.MissingField).MustAsync(async (request, id, ct) =>
        {
            var isCustomerExist = await mediator.Send(new Query(new List<string>
            {
                id
            }, request.PublisherId), ct);
            return isCustomerExist;
        }).WithMessage("notFound");

        RuleFor(r => r.Range).MustAsync(async (request, range, ct) =>
            !await dbContext.Winners.NotDeleted().AnyAsync(x => x.Range == range && x.PublisherId == request.PublisherId && x.WinnersListId == request.WinnersListId, ct)
        ).WithMessage(Constants.ErrorCodes.InvalidValue);
    }
}
