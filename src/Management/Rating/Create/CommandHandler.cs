/*
 * Creates a rating from a command. It first validates against the database, then builds the rating
 * entity with its campaign links and accept periods, and saves them all in one SaveChanges call.
 * After saving, it returns the rating DTO and fills in the campaign details with a separate
 * read-only query, because the new link rows carry only campaign ids.
 */
using FluentValidation;
using MediatR;
using Microsoft.EntityFrameworkCore;
using PublisherBackend.Storage;
using PublisherBackend.Storage.Models;

namespace PublisherBackend.CustomerRating.Management.Rating.Create;

using Rating = PublisherBackend.CustomerRating.Dto.Rating;

public class CommandHandler: IRequestHandler<Command, Rating>
{
    private readonly PublisherBackendDbContext _dbContext;

    public CommandHandler(PublisherBackendDbContext dbContext)
    {
        _dbContext = dbContext;
    }

    public async Task<Rating> Handle(Command request, CancellationToken cancellationToken)
    {
        // Validation throws before any entity is built, so a rejected command leaves the database
        // untouched.
        await new Validator(_dbContext).ValidateAndThrowAsync(request, cancellationToken);

        // A single timestamp is taken once, so the rating's CreatedAt and UpdatedAt and every
        // child row's CreatedAt are identical.
        var now = DateTime.UtcNow;
        // The id is generated here rather than by the database, because the child rows below need
        // it as their RatingId before anything is saved.
        var entity = new DbRating
        {
            Id = Guid.NewGuid(),
            PublisherId = request.PublisherId,
            Name = request.Name,
            NumberOfLinesToShow = request.NumberOfLinesToShow,
            NumberOfCalculatedRows = request.NumberOfCalculatedRows,
            CustomerIdentifier = request.CustomerIdentifier,
            RegexMask = request.RegexMask,
            VisibilityModifier = request.VisibilityModifier,
            EntryDate = request.EntryDate,
            IsAverageRank = request.IsAverageRank,
            CreatedAt = now,
            UpdatedAt = now
        };
        
        // Child collections are assigned only when there is input, otherwise the navigations keep
        // whatever default the storage model gives them.
        if (request.CampaignIds.Any())
        {
            entity.RatingCampaigns = request.CampaignIds
                .Select(x => new DbRatingCampaign
                {
                    Id = Guid.NewGuid(),
                    PublisherId = request.PublisherId,
                    RatingId = entity.Id,
                    CampaignId = x,
                    CreatedAt = now
                })
                .ToList();
        }
        
        if (request.AcceptDates.Any())
        {
            entity.RatingAccepts = request.AcceptDates
                .Select(x => new DbRatingAccept
                {
                    Id = Guid.NewGuid(),
                    PublisherId = request.PublisherId,
                    RatingId = entity.Id,
                    StartedAt = x.StartedAt,
                    FinishedAt = x.FinishedAt,
                    CreatedAt = now
                })
                .ToList();
        }
        
        // Adding the root also tracks the attached child collections, so one SaveChangesAsync
        // inserts the rating, its links and its accept periods together.
        _dbContext.Ratings.Add(entity);
        await _dbContext.SaveChangesAsync(cancellationToken);

        // The new link rows were created with ids only, so the constructor's campaign projection
        // cannot supply the campaign details, and they are loaded next.
        var response = new Rating(entity);

        if (request.CampaignIds.Any())
        {
            // AsNoTracking keeps these rows out of the change tracker. Only campaigns whose ids
            // exist are returned, and in the order the database chooses, not the request order.
            var campaigns = await _dbContext.Campaigns
                .AsNoTracking()
                .Where(x => request.CampaignIds.Contains(x.Id))
                .ToListAsync();

            response.Campaigns = campaigns?.Select(x => new Dto.Campaign(x)).ToList() ?? new List<Dto.Campaign>();
        }

        return response;
    }
}
