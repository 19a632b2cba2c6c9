/*
 * Creates a winners list for a publisher and returns it as a DTO. The request is first checked by
 * the validator, which also queries existing lists. Scalar fields are then copied onto a new
 * entity, and the type-specific JSON properties are stored through SetProperties. The entity is
 * saved and turned into the response. The validator checks the name, the identifier kind and the
 * type. It checks that the properties suit that type and, for balance-based lists, that no other
 * live list of the same publisher already uses the currency.
 */
using FluentValidation;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PublisherBackend.CustomerRating.Dto;
using PublisherBackend.Storage;
using PublisherBackend.Storage.Models;

namespace PublisherBackend.CustomerRating.Management.WinnersList.Create;

public sealed record Command(
    Guid PublisherId,
    string Name,
    CustomerIdentifierType CustomerIdentifier,
    string RegexMask,
    bool IsActive,
    string Type,
    JObject Properties,
    bool DisplayWinnerCurrentPosition,
    bool DisplayWinnerCurrentValue,
    bool DisplayWinnerPrizeName,
    bool DisplayWinnerPrizeDescription
) : IRequest<Dto.WinnersList>;

public sealed class CommandHandler : IRequestHandler<Command, Dto.WinnersList>
{
    private readonly PublisherBackendDbContext _dbContext;

    public CommandHandler(PublisherBackendDbContext dbContext)
    {
        this._dbContext = dbContext;
    }

    public async Task<Dto.WinnersList> Handle(Command request, CancellationToken cancellationToken)
    {
        // The validator gets the context because the currency check reads the publisher's existing
        // lists.
        await new Validator(this._dbContext).ValidateAndThrowAsync(request, cancellationToken);

        // A single timestamp keeps CreatedAt and UpdatedAt equal on a new list.
        var now = DateTime.UtcNow;

        var entity = new DbWinnersList
        {
            Id = Guid.NewGuid(),
            PublisherId = request.PublisherId,
            Name = request.Name,
            CustomerIdentifier = request.CustomerIdentifier,
            RegexMask = request.RegexMask,
            IsActive = request.IsActive,
            Type = request.Type,
            DisplayWinnerPrizeName = request.DisplayWinnerPrizeName,
            DisplayWinnerPrizeDescription = request.DisplayWinnerPrizeDescription,
            DisplayWinnerCurrentValue = request.DisplayWinnerCurrentValue,
            DisplayWinnerCurrentPosition = request.DisplayWinnerCurrentPosition,
            CreatedAt = now,
            UpdatedAt = now
        };

        // The type is passed with the JSON, and validation has already checked this same type and
        // properties pair with CheckProperties.
        entity.SetProperties(request.Type, request.Properties);

        this._dbContext.WinnersLists.Add(entity);

        await this._dbContext.SaveChangesAsync(cancellationToken);

        // The DTO is built after saving, so it carries the generated Id and the stored properties.
        return new(entity);
    }
}

public class Validator : AbstractValidator<Command>
{
    public Validator(PublisherBackendDbContext dbContext)
    {
        // Inside each rule chain the first failure stops the chain, so an empty Type reports only
        // MissingField.
        this.CascadeMode = CascadeMode.Stop;

        this.RuleFor(r => r.Name).NotEmpty().WithMessage(Constants.ErrorCodes.MissingField);
        // IsInEnum rejects numeric values that CustomerIdentifierType does not define.
        this.RuleFor(r => r.CustomerIdentifier).IsInEnum();

        // Type must be one of the names listed in WinnerListType.Types.
        this.RuleFor(x => x.Type).NotEmpty().WithMessage(Constants.ErrorCodes.MissingField)
            .Must(x => WinnerListType.Types.Contains(x)).WithMessage(Constants.ErrorCodes.InvalidValue);

        // The async currency check runs only after CheckProperties has accepted the properties for
        // this type.
        this.RuleFor(x => x.Properties)
            .Must((request, x) => Helper.CheckProperties(request.Type, x))
            .WithMessage(Constants.ErrorCodes.InvalidValue)
            .MustAsync(async (request, x, ct) =>
        {
            // Currency uniqueness applies only to balance-based lists.
            if (request.Type is WinnerListType.AutomaticBasedOnBalance)
            {
                // The properties already passed CheckProperties for this type, so they are read
                // here as balance-based properties.
                var listCurrency = x.ToObject<AutomaticBasedOnBalanceProperties>()!.Currency;

                // The currency text narrows the stored properties, then the parsed field must match.
                // Deleted lists are excluded, so a currency can be reused after its list is deleted.
                return !(await dbContext.WinnersLists.NotDeleted()
                    .Where(x => x.PublisherId == request.PublisherId && 
                                   x.Type == request.Type &&
                                   EF.Functions.Like(x.Properties, $"%{listCurrency}%"))
                    .Select(x => x.Properties)
                    .ToListAsync(ct))
                    .Any(x => JsonConvert.DeserializeObject<AutomaticBasedOnBalanceProperties>(x)!.Currency == listCurrency);
            }

            // Every other list type needs no database check.
            return true;
        });
    }
}
