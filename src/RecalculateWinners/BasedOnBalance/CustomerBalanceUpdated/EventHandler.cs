/*
 * Mirrors a customer's balance update into each active balance-based winners list of the same
 * publisher and currency. For each list it opens its own transaction, updates, soft-deletes or
 * creates the customer's winner entry, saves, recalculates ranks and commits. After the commit it
 * sums the list's current values and posts that total as an event over HTTP. Errors are caught and
 * logged per list, so one failing list does not stop the others.
 */
using Core.RabbitMqTransport;
using Core.Storage.EntityFrameworkCore;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PublisherBackend.ConfigHub.Client;
using PublisherBackend.CustomerManagement.Events.Balance.CustomerBalanceUpdated;
using PublisherBackend.CustomerRating.Management.Winners.Helpers;
using PublisherBackend.CustomerRating.Management.Winners.RetrievePublicCustomerId;
using PublisherBackend.CustomerRating.Management.WinnersList;
using PublisherBackend.Scenarios.Events;
using PublisherBackend.Storage;
using PublisherBackend.Storage.Models;
using static Microsoft.EntityFrameworkCore.EF;

namespace PublisherBackend.CustomerRating.RecalculateWinners.BasedOnBalance.CustomerBalanceUpdated;

public class EventHandler(PublisherBackendDbContext dbContext,
    IMediator mediator,
    ILogger<EventHandler> logger,
    IHttpClientFactory httpClientFactory,
    IConfigHubClient configHub) : IBusConsumer<EventIn>
{
    /// <summary>
    /// Event type sent with every posted list total.
    /// </summary>
    private const string EventName = "GalnoTo.WinnersListTotalCurrentValueUpdated";

    public async Task<BusConsumingResult> Consume(EventIn notification)
    {
        // The Like filter on the raw Properties JSON only narrows candidates in the database; for
        // currency "EUR" any list whose Properties text contains "EUR" anywhere is loaded, so the
        // exact check after deserializing decides.
        var lists = await dbContext.WinnersLists
            .NotDeleted()
            .AsNoTracking()
            .Where(x => x.PublisherId == notification.PublisherId 
                        && x.IsActive 
                        && x.Type == WinnerListType.AutomaticBasedOnBalance 
                        && Functions.Like(x.Properties, $"%{notification.Currency}%"))
            .ToListAsync();

        // One timestamp is shared by every list touched by this notification, so all affected
        // entries get the same creation and deletion time.
        var updatedAt = DateTime.UtcNow;

        foreach (var list in lists)
        {
            var properties = JsonConvert.DeserializeObject<AutomaticBasedOnBalanceProperties>(list.Properties);

            // Exact, case-sensitive comparison with the deserialized currency, so "eur" does not
            // match "EUR".
            if (notification.Currency != properties.Currency) continue;

            // One transaction per list, so each list commits or rolls back on its own.
            await using var transaction = await dbContext.Database.BeginTransactionAsync();
            // Tells the catch block whether a rollback is still possible.
            var committed = false;

            try
            {
                // Loaded with tracking, so the changes made to this entity below are written by
                // SaveChangesAsync.
                var winner = await dbContext.Winners
                    .NotDeleted()
                    .FirstOrDefaultAsync(x => x.WinnersListId == list.Id 
                        && x.CustomerId == notification.CustomerId 
                        && x.PublisherId == notification.PublisherId);

                if (winner != null)
                {
                    // UpdatedAt holds the time of the last balance applied, so a balance of an
                    // equal or earlier time counts as stale and the notification is skipped.
                    if (winner.UpdatedAt >= notification.UpdatedAt)
                    {
                        logger.LogError("Customer {CustomerId} balance {CustomerBalanceCurrency} {CustomerBalanceUpdatedAt} is to old to update. Winner last update {WinnerLastUpdate}",
                            notification.CustomerId, notification.Currency, notification.UpdatedAt, winner.UpdatedAt);

                        await transaction.RollbackAsync();

                        continue;
                    }

                    winner.CurrentValue = notification.Value;
                    winner.UpdatedAt = notification.UpdatedAt;

                    // A value below 1 soft-deletes the entry but still records the value and time;
                    // a balance of 0.5 stores 0.5 and sets DeletedAt.
                    if (notification.Value < 1)
                    {
                        winner.DeletedAt = updatedAt;
                    }
                }
                else
                {
                    // A customer with no entry is only added at a value of 1 or more; below that
                    // nothing is added, yet the save, rank recalculation and total still run.
                    if (notification.Value >= 1)
                    {
                        var maskedCustomerIdResult = await mediator.Send(new Query(notification.PublisherId, notification.CustomerId, list.CustomerIdentifier));

                        if (!maskedCustomerIdResult.IsSuccess)
                        {
                            logger.LogError("Can't get masked customer id for customer {CustomerId} winners list {WinnersListId}", notification.CustomerId, list.Id);
                            // Leaving the loop disposes the transaction with nothing written for
                            // this list.
                            continue;
                        }

                        // Range starts at int.MaxValue; ranks are recalculated after the save.
                        var newWinner = new DbWinner
                        {
                            Id = Guid.NewGuid(),
                            PublisherId = notification.PublisherId,
                            WinnersListId = list.Id,
                            Range = int.MaxValue,
                            CurrentValue = notification.Value,
                            CustomerId = notification.CustomerId,
                            MaskedCustomerId = maskedCustomerIdResult.Value.MatchCustomerId(list.RegexMask),
                            CreatedAt = updatedAt,
                            UpdatedAt = notification.UpdatedAt
                        };

                        dbContext.Winners.Add(newWinner);
                    }
                }

                // Saving first puts this change in the database, inside the transaction, before
                // ranks are recalculated.
                await dbContext.SaveChangesAsync();

                await dbContext.RecalculateRanks(notification.PublisherId, list.Id);

                await transaction.CommitAsync();
                // Set right after the commit so a failure in the sum or the HTTP post does not
                // attempt a rollback of a committed transaction.
                committed = true;
            
                // Runs after the commit, so the total includes this change; only non-deleted
                // entries with a value count, so values 5 and 3 plus a deleted 0.5 give 8.
                var sum = await dbContext.Winners
                    .NotDeleted()
                    .AsNoTracking()
                    .Where(x => x.WinnersListId == list.Id && x.PublisherId == notification.PublisherId && x.CurrentValue.HasValue)
                    .SumAsync(x => x.CurrentValue!.Value);

                // The Id is a GUID in "N" format, 32 hex digits without hyphens; Period is the
                // send time, not the balance time.
                var eventToSend = new PublisherBackend.Scenarios.Events.Event
                {
                    Id = Guid.NewGuid().ToString("N"),
                    PublisherId = notification.PublisherId,
                    Type = EventName,
                    Definition = JObject.FromObject(new
                    {
                        notification.Currency,
                        ListId = list.Id,
                        TotalCurrentValue = sum,
                        Period = DateTime.UtcNow
                    })
                };

                var content = new StringContent(JsonConvert.SerializeObject(eventToSend), System.Text.Encoding.UTF8, "application/json");

                // A client is created for each list through the config hub for this publisher.
                var httpClient = await httpClientFactory.CreateEventHttpClient(configHub, notification.PublisherId);
                // Awaited inside the loop, so each list's total is posted before the next list is
                // handled.
                await httpClient.PostAsync("/v4/events", content);
            }
            catch (Exception exception)
            {
                // After the commit only the total failed; the saved changes stay.
                if (!committed)
                {
                    await transaction.RollbackAsync();
                }

                // What failed to save is not retried with the next list.
                dbContext.ChangeTracker.Clear();

                // Only the exception message is logged, not its stack trace.
                logger.LogError("Can't update winners for winners list {WinnersListId}. {Error}", list.Id, exception.Message);
            }
        }

        // Failed lists were already caught and logged, so the result is success in every case.
        return BusConsumingResult.Success;
    }
}
