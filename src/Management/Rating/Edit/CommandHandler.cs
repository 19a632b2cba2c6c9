/*
 * Applies a partial edit to one live rating of a publisher. After validation it loads the rating
 * with its live accepts and campaign links, and three helpers change fields, add or soft-delete
 * child rows and raise a shared recalculation flag; everything is then saved once. After saving it
 * sends a delete command for the accepts it soft-deleted and, if the flag is set, a scheduled
 * calculation command for the rating. The result is built from a fresh untracked reload.
 */
using FluentValidation;
using MediatR;
using Microsoft.EntityFrameworkCore;
using PublisherBackend.CustomerRating.Management.Rating.Extensions;
using PublisherBackend.Storage;
using PublisherBackend.Storage.Models;
using Core.Exceptions;
using Core.Extensions;

namespace PublisherBackend.CustomerRating.Management.Rating.Edit;

public class CommandHandler: IRequestHandler<Command, Dto.Rating>
{
    private readonly PublisherBackendDbContext _dbContext;
    private readonly IMediator _mediator;
    /// <summary>
    /// Raised by the helpers when a change affects calculated results (calculated row count, entry
    /// date, average mode, campaigns or accept dates), and read only after the save.
    /// </summary>
    private bool _isRequiredCalculate;

    public CommandHandler(PublisherBackendDbContext dbContext, IMediator mediator)
    {
        _dbContext = dbContext;
        _mediator = mediator;
    }

    public async Task<Dto.Rating> Handle(Command request, CancellationToken cancellationToken)
    {
        await new Validator(_dbContext).ValidateAndThrowAsync(request, cancellationToken);

        // Only a live rating with its live accepts and campaigns is loaded, so soft-deleted ones
        // are never compared or deleted again, and a deleted rating is not found.
        var entity = await _dbContext.Ratings
                         .NotDeleted()
                         .Include(x => x.RatingAccepts.Where(a => a.DeletedAt == null))
                         .Include(x => x.RatingCampaigns.Where(r => r.DeletedAt == null))
                         .FirstOrDefaultAsync(x => x.Id == request.Id && x.PublisherId == request.PublisherId, cancellationToken)
                     ?? throw new NotFoundException();

        // One timestamp is shared by every UpdatedAt, CreatedAt and DeletedAt written in this
        // edit.
        var now = DateTime.UtcNow;
        CheckAndUpdateRating(request, entity, now);
        CheckAndUpdateCampaigns(request, entity, now);
        CheckAndUpdateAcceptDates(request, entity, now);

        _dbContext.Ratings.Update(entity);
        await _dbContext.SaveChangesAsync(cancellationToken);
            
        // Accepts soft-deleted by CheckAndUpdateAcceptDates stay in the tracked collection with
        // DeletedAt set, so they are picked out here and handed on only after the save succeeded.
        var acceptDeletedIds = entity.RatingAccepts?.Where(x => x.DeletedAt.HasValue).Select(x=>x.Id).ToList();
        if (acceptDeletedIds != null && acceptDeletedIds.Any())
        {
            await _mediator.Send(new DeleteCustomerRating.Command(acceptDeletedIds));
        }

        // Sent after the save, so the calculation sees the new settings, campaigns and accept
        // dates.
        if (_isRequiredCalculate)
        {
            await _mediator.Send(new AcceptCustomerRating.Calculation.ScheduledTask.Command(request.Id), cancellationToken);
        }

        // Reloaded to return only live children with campaign details, excluding rows deleted
        // above; untracked, since the tracked rating still holds the rows deleted above.
        var model = await _dbContext.Ratings
                        .AsNoTracking()
                        .Include(x => x.RatingAccepts.Where(a => a.DeletedAt == null))
                        .Include(x => x.RatingCampaigns.Where(r => r.DeletedAt == null))
                        .ThenInclude(x=>x.Campaign)
                        .FirstOrDefaultAsync(x => x.Id == request.Id && x.PublisherId == request.PublisherId, cancellationToken)
                    ?? throw new NotFoundException();

        return new Dto.Rating(model);
    }

    private void CheckAndUpdateRating(Command request, DbRating entity, DateTime now)
    {
        // A null or empty name leaves the stored name unchanged, so this edit can't clear it;
        // RegexMask below behaves the same.
        if (string.IsNullOrEmpty(request.EditData.Name) == false)
        {
            entity.Name = request.EditData.Name;
        }

        if (request.EditData.NumberOfLinesToShow.HasValue)
        {
            entity.NumberOfLinesToShow = request.EditData.NumberOfLinesToShow.Value;
        }

        // Only this field, EntryDate and IsAverageRank flag recalculation among the rating's own
        // fields; the others here don't.
        if (request.EditData.NumberOfCalculatedRows.HasValue)
        {
            entity.NumberOfCalculatedRows = request.EditData.NumberOfCalculatedRows.Value;
            _isRequiredCalculate = true;
        }

        if (request.EditData.CustomerIdentifier.HasValue)
        {
            entity.CustomerIdentifier = request.EditData.CustomerIdentifier.Value;
        }

        if (string.IsNullOrEmpty(request.EditData.RegexMask) == false)
        {
            entity.RegexMask = request.EditData.RegexMask;
        }

        if (request.EditData.VisibilityModifier.HasValue)
        {
            entity.VisibilityModifier = request.EditData.VisibilityModifier.Value;
        }

        if (request.EditData.EntryDate.HasValue)
        {
            entity.EntryDate = request.EditData.EntryDate.Value;
            _isRequiredCalculate = true;
        }

        if (request.EditData.IsAverageRank.HasValue)
        {
            entity.IsAverageRank = request.EditData.IsAverageRank.Value;
            _isRequiredCalculate = true;
        }

        entity.UpdatedAt = now;
    }

    private void CheckAndUpdateCampaigns(Command request, DbRating entity, DateTime now)
    {
        // Pairs each requested campaign id with a saved live link of the same campaign id; the
        // checks below treat an empty requested id as a link missing from the request, and a null
        // saved side as an id not yet linked.
        var changedCampaigns = request.EditData.CampaignIds
            .FullOuterJoin(entity.RatingCampaigns, requested => requested, saved => saved.CampaignId,
                (requested, saved, _) => new {requested, saved});

        foreach (var campaign in changedCampaigns.ToList())
        {
            // Example: saved links for campaigns A and B and a request of [B, C]: A is
            // soft-deleted, C is added, B is left as it is, and recalculation is flagged.
            if (campaign.requested == Guid.Empty && campaign.saved != null)
            {
                campaign.saved.DeletedAt = now;
                _isRequiredCalculate = true;
                continue;
            }

            if (campaign.requested != Guid.Empty && campaign.saved == null)
            {
                var entry = new DbRatingCampaign
                {
                    Id = Guid.NewGuid(),
                    PublisherId = request.PublisherId,
                    RatingId = entity.Id,
                    CampaignId = campaign.requested,
                    CreatedAt = now
                };
                _dbContext.RatingCampaigns.Add(entry);
                _isRequiredCalculate = true;
            }
        }
    }
    
    private void CheckAndUpdateAcceptDates(Command request, DbRating entity, DateTime now)
    {
        // Only entries with an Id are matched against saved accepts; an Id that matches no live
        // accept of this rating is neither updated nor created.
        var acceptDates = request.EditData.AcceptDates.Where(x => x.Id.HasValue);
        foreach (var dbRatingAccept in entity.RatingAccepts)
        {
            // A saved accept absent from the request is soft-deleted; Handle later passes its id
            // to DeleteCustomerRating.
            var accept = acceptDates.FirstOrDefault(x => x.Id == dbRatingAccept.Id);
            if (accept == null)
            {
                dbRatingAccept.DeletedAt = now;
                continue;
            }

            // Unchanged dates leave UpdatedAt and the recalculation flag alone.
            if (dbRatingAccept.StartedAt != accept.StartedAt || dbRatingAccept.FinishedAt != accept.FinishedAt)
            {
                dbRatingAccept.StartedAt = accept.StartedAt;
                dbRatingAccept.FinishedAt = accept.FinishedAt;
                dbRatingAccept.UpdatedAt = now;
                _isRequiredCalculate = true;
            }

        }

        // Entries without an Id become new accepts of this rating and publisher; for example, two
        // such entries add two rows with fresh ids.
        var entriesForCreation = request.EditData.AcceptDates.Where(x => x.Id.HasValue == false)
            .Select(x => new DbRatingAccept()
            {
                Id = Guid.NewGuid(),
                PublisherId = request.PublisherId,
                RatingId = entity.Id,
                StartedAt = x.StartedAt,
                FinishedAt = x.FinishedAt,
                CreatedAt = now
            });

        if (entriesForCreation.Any())
        {
            _dbContext.RatingAccepts.AddRange(entriesForCreation);
            _isRequiredCalculate = true;
        }
    }
}
