/*
 * Soft-deletes one publisher's rating together with its campaign links and accepts that are still
 * live, stamping all of them with the same UTC time. The changes are saved first, and only then
 * are the ids of the accepts just deleted sent on as a customer rating delete command.
 */
using MediatR;
using Core.Storage.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore;
using PublisherBackend.Storage;
using PublisherBackend.Storage.Models;
using Core.Exceptions;
using PublisherBackend.CustomerRating.DeleteCustomerRating;

namespace PublisherBackend.CustomerRating.Management.Rating.Delete;

public class CommandHandler : AsyncRequestHandler<Command>
{
    private readonly PublisherBackendDbContext _dbContext;
    private readonly IMediator _mediator;
    public CommandHandler(PublisherBackendDbContext dbContext, IMediator mediator)
    {
        _dbContext = dbContext;
        _mediator = mediator;
    }

    protected override async Task Handle(Command request, CancellationToken cancellationToken)
    {
        // Already deleted ratings are filtered out, so a repeat delete throws NotFoundException;
        // accepts and campaigns deleted earlier keep their time and are not cleaned up again.
        DbRating? dbRating = await _dbContext.Ratings.NotDeleted()
            .Include(x => x.RatingAccepts.Where(a => a.DeletedAt == null))
            .Include(x => x.RatingCampaigns.Where(r => r.DeletedAt == null)).FirstOrDefaultAsync(x => x.Id == request.RatingId && x.PublisherId == request.PublisherId, cancellationToken);

        // A missing rating and one owned by another publisher both end in NotFoundException.
        DbRating entity = dbRating ?? throw new NotFoundException();

        // One timestamp is reused so the rating and its children carry an identical DeletedAt.
        DateTime now = DateTime.UtcNow;

        entity.DeletedAt = now;

        if(entity.RatingCampaigns != null && entity.RatingCampaigns.Any())
        {
            foreach(DbRatingCampaign ratingCampaign in entity.RatingCampaigns)
            {
                ratingCampaign.DeletedAt = now;
            }
        }

        if(entity.RatingAccepts != null && entity.RatingAccepts.Any())
        {
            foreach(DbRatingAccept ratingAccept in entity.RatingAccepts)
            {
                ratingAccept.DeletedAt = now;
            }
        }

        // Saved before sending the follow-up, so a failed save throws here and sends nothing.
        await _dbContext.SaveChangesAsync(cancellationToken);

        // Only the accepts loaded above, the ones not deleted earlier, are passed on; with none,
        // no command is sent.
        List<Guid>? acceptIds = entity.RatingAccepts?.Select(x => x.Id).ToList();
        if(acceptIds != null && acceptIds.Any())
        {
            await _mediator.Send(new DeleteCustomerRating.Command(acceptIds), default);
        }
    }
}
