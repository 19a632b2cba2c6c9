/*
 * Checks a create-rating command against field rules and against the database before the handler
 * writes anything. Rules cover required fields, enum ranges, numeric bounds, a mask that must suit
 * the chosen identifier type, existing campaigns and ordered accept periods.
 */
using FluentValidation;
using Microsoft.EntityFrameworkCore;
using PublisherBackend.CustomerRating.Management.Rating.Extensions;
using PublisherBackend.Storage;
using PublisherBackend.Storage.Models;
using Core.Storage.EntityFrameworkCore;

namespace PublisherBackend.CustomerRating.Management.Rating.Create;

public class Validator: AbstractValidator<Command>
{
    public Validator(PublisherBackendDbContext dbContext)
    {
        // Within each rule chain, evaluation stops at the first failure, so CampaignIds hits no
        // database when it is null.
        CascadeMode = CascadeMode.Stop;
        RuleFor(r => r.Name).NotEmpty().WithMessage(Constants.ErrorCodes.MissingField);
        // GreaterThan(1) means the smallest accepted value is 2.
        RuleFor(r => r.NumberOfLinesToShow).GreaterThan(1);
        RuleFor(r => r.NumberOfCalculatedRows).GreaterThan(1);
        RuleFor(r => r.CustomerIdentifier).IsInEnum();
        RuleFor(r => r.VisibilityModifier).IsInEnum();
        RuleFor(r => r.EntryDate).IsInEnum();
        RuleFor(r => new { r.RegexMask, r.CustomerIdentifier })
            .Must(r =>
                r.RegexMask.IsValid(r.CustomerIdentifier))
            .WithMessage("Invalid mask");
        // Equal values pass, so 10 lines to show out of 10 calculated rows is valid, while 11 out
        // of 10 fails.
        RuleFor(r => new { r.NumberOfLinesToShow, r.NumberOfCalculatedRows })
            .Must(r => r.NumberOfLinesToShow <= r.NumberOfCalculatedRows)
            .WithMessage("NumberOfLinesToShow must be less then NumberOfCalculatedRows");
        // Each id is checked against campaigns that are not deleted. An empty list passes because
        // All over no items is true.
        RuleFor(r => r.CampaignIds)
            .NotNull()
            .Must(x => x.All(
                    i => dbContext.Campaigns.NotDeleted().Select(c => c.Id).Contains(i)))
            .WithMessage(Constants.ErrorCodes.InvalidValue);

        // Each period needs StartedAt strictly before FinishedAt, so equal times fail. Overlap
        // between periods is not checked.
        RuleFor(r => r.AcceptDates).NotNull().ForEach(x =>
        {
            x.Must(y => y.StartedAt < y.FinishedAt).WithMessage(Constants.ErrorCodes.InvalidValue);
        });
    }
}
