/*
 * Validates a rating edit: each optional EditData setting is checked only when supplied, while
 * campaign ids and accept dates must always be present. The regex mask is checked against a
 * customer identifier type taken from the same edit when given, otherwise from the stored rating,
 * which needs a database read.
 */
using Core.Storage.EntityFrameworkCore;
using FluentValidation;
using Microsoft.EntityFrameworkCore;
using PublisherBackend.CustomerRating.Management.Rating.Extensions;
using PublisherBackend.Storage;
using PublisherBackend.Storage.Models;

namespace PublisherBackend.CustomerRating.Management.Rating.Edit;

public class Validator : AbstractValidator<Command>
{
    public Validator(PublisherBackendDbContext dbContext)
    {
        // With Stop, a rule halts at its first failed check, so a null CampaignIds fails NotNull
        // and never reaches the Any condition or the campaign query.
        CascadeMode = CascadeMode.Stop;
        // GreaterThan(1) rejects 1 and accepts 2; leaving the value null skips the check.
        When(x => x.EditData.NumberOfLinesToShow != null, () =>
        {
            RuleFor(r => r.EditData.NumberOfLinesToShow)
            .GreaterThan(1);
        });

        When(x => x.EditData.NumberOfCalculatedRows != null, () =>
        {
            RuleFor(r => r.EditData.NumberOfCalculatedRows)
            .GreaterThan(1);
        });

        When(x => x.EditData.CustomerIdentifier != null, () =>
        {
            RuleFor(r => r.EditData.CustomerIdentifier)
            .IsInEnum();
        });

        When(x => x.EditData.VisibilityModifier != null, () =>
        {
            RuleFor(r => r.EditData.VisibilityModifier)
            .IsInEnum();
        });

        // The rule targets the whole command because the mask check needs Id, PublisherId and
        // CustomerIdentifier together.
        When(x => x.EditData.RegexMask != null, () =>
        {
            RuleFor(r => r)
            .MustAsync(async (r, ct) => await CheckRegularExpressionAsync(r, dbContext, ct))
            .WithMessage("Invalid mask");
        });

        When(x => x.EditData.EntryDate != null, () =>
        {
            RuleFor(r => r.EditData.EntryDate)
            .IsInEnum();
        });

        // The list must be given; the existence check runs only for a non-empty list, and each id
        // must belong to a campaign that is not soft-deleted.
        RuleFor(r => r.EditData.CampaignIds)
            .NotNull()
            .Must(x => x.All(i => dbContext.Campaigns.NotDeleted().Select(c => c.Id).Contains(i)))
            .When(x => x.EditData.CampaignIds.Any(), ApplyConditionTo.CurrentValidator)
            .WithMessage(Constants.ErrorCodes.InvalidValue);

        // Each range must start strictly before it ends; equal start and finish times fail.
        RuleFor(r => r.EditData.AcceptDates)
            .NotNull()
            .ForEach(x => x.Must(y => y.StartedAt < y.FinishedAt).WithMessage(Constants.ErrorCodes.InvalidValue));
    }

    private async Task<bool> CheckRegularExpressionAsync(Command request, PublisherBackendDbContext dbContext, CancellationToken ct)
    {
        // An identifier changed in the same edit wins over the stored one.
        if (request.EditData.CustomerIdentifier != null)
        {
            return RegularExpressionValidatorExtensions.IsValid(request.EditData.RegexMask, request.EditData.CustomerIdentifier.Value);
        }
        DbRating? dbRating = await dbContext.Ratings.FirstOrDefaultAsync(x => x.Id == request.Id && x.PublisherId == request.PublisherId, ct);

        // An unknown rating, or one of another publisher, makes the mask invalid.
        if (dbRating == null)
        {
            return false;
        }

        return RegularExpressionValidatorExtensions.IsValid(request.EditData.RegexMask, dbRating.CustomerIdentifier);
    }    
}
