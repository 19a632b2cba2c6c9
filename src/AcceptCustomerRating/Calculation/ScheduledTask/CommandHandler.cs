/*
 * Selects undeleted ratings (all of them, or just one when an id is given) and reads each
 * publisher's recalculation rules from the config hub. For each undeleted rating accept that is
 * still open, or that ended no more than the allowed number of days ago, it publishes one
 * calculation event. The event carries the rating's campaign ids and settings, and the bus
 * consumer then runs the calculation.
 */
using System.Linq.Expressions;
using MediatR;
using PublisherBackend.ConfigHub.Client;
using PublisherBackend.CustomerRating.AcceptCustomerRating.Calculation.RabbitMQ;
using PublisherBackend.CustomerRating.Options;
using PublisherBackend.Storage;
using PublisherBackend.Storage.Models;
using Core.RabbitMqTransport;
using Core.Storage.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore;

namespace PublisherBackend.CustomerRating.AcceptCustomerRating.Calculation.ScheduledTask
{
    /// <summary>
    /// Обработчик команды на расчёт пользователей, для их сортировки в победителей в джобе.
    /// </summary>
    public class CommandHandler : AsyncRequestHandler<Command>
    {
        private readonly PublisherBackendDbContext _dbContext;
        private readonly IConfigHubClient _configHub;
        private readonly IBusPublisher<CustomerRatingEvent> _bus;

        /// <summary>
        /// .ctor.
        /// </summary>
        public CommandHandler(PublisherBackendDbContext dbContext, 
            IConfigHubClient configHub,
            IBusPublisher<CustomerRatingEvent> bus)
        {
            _dbContext = dbContext;
            _configHub = configHub;
            _bus = bus;
        }

        /// <inheritdoc />
        protected override async Task Handle(Command request, CancellationToken cancellationToken)
        {
            // Taken once, so every accept in this run is judged against the same moment.
            var now = DateTime.UtcNow;

            // The filtered includes drop deleted accepts and campaigns, so these never produce
            // events or add campaign ids.
            var dbRatings = _dbContext.Ratings
                .AsNoTracking() // Контекст нужен только для чтений
                .NotDeleted() // Не удалённые
                .Include(x => x.RatingAccepts.Where(ra => ra.DeletedAt == null))
                .Include(x => x.RatingCampaigns.Where(rc => rc.DeletedAt == null))
                .AsQueryable();

            // Without an id, every undeleted rating is processed.
            if (request.RatingId != null)
            {
                dbRatings = dbRatings.Where(x => x.Id == request.RatingId.Value);
            }

            var dbRatingEntities = await dbRatings.ToListAsync(cancellationToken);

            foreach (var entity in dbRatingEntities)
            {
                // Rules are read per publisher, so ratings of different publishers can have
                // different recalculation windows.
                var ratingCalculationRules = await _configHub
                                                   .GetValue<RatingCalculationRules>("ratingCalculationRules", entity.PublisherId, false);

                var daysRatingIsRecalculatedAfterTheEnd = ratingCalculationRules.DaysRatingIsRecalculatedAfterTheEnd;

                foreach (var ratingAccept in entity.RatingAccepts)
                {
                    // Accepts whose period has not ended yet are always published.
                    if (ratingAccept.FinishedAt < now)
                    {
                        var timeSpan = now - ratingAccept.FinishedAt;

                        // TimeSpan.Days truncates to whole days. With a limit of 3, a period that
                        // ended 3 days and 20 hours ago gives Days = 3 and is still recalculated,
                        // while one that ended 4 days ago is skipped.
                        if (timeSpan.Days > daysRatingIsRecalculatedAfterTheEnd)
                            continue;
                    }

                    // A rating without campaigns publishes nothing, since the calculation selects
                    // cashback by campaign.
                    if (entity.RatingCampaigns.Any())
                    {
                        await _bus.Publish(new CustomerRatingEvent(
                            entity.RatingCampaigns.Select(x => x.CampaignId).ToList(),
                            ratingAccept.Id,
                            entity.PublisherId,
                            ratingAccept.StartedAt,
                            ratingAccept.FinishedAt,
                            entity.EntryDate,
                            entity.NumberOfCalculatedRows,
                            entity.IsAverageRank
                        ), cancellationToken: cancellationToken);
                    }
                }
            }
        }
    }
}
