/*
 * Fans a customers-balances-updated event out into one winners-list recalculation event per
 * affected list. For the event's publisher, it loads every active, non-deleted winners list of the
 * automatic balance-based type. It then publishes a ByWinnersList event carrying the publisher id
 * and that list's id, and acknowledges the message.
 */
using Microsoft.EntityFrameworkCore;
using PublisherBackend.CustomerManagement.Events.Balance.CustomersBalancesUpdated;
using PublisherBackend.CustomerRating.Management.WinnersList;
using PublisherBackend.Storage;
using PublisherBackend.Storage.Models;
using Core.RabbitMqTransport;
using Core.Storage.EntityFrameworkCore;

namespace PublisherBackend.CustomerRating.RecalculateWinners.BasedOnBalance.CustomersBalancesUpdated;

public class EventHandler : IBusConsumer<EventIn>
{
    private readonly PublisherBackendDbContext _dbContext;
    private readonly IBusPublisher<ByWinnersList.Event> _bus;

    public EventHandler(PublisherBackendDbContext dbContext, IBusPublisher<ByWinnersList.Event> bus)
    {
        _dbContext = dbContext;
        _bus = bus;
    }

    public async Task<BusConsumingResult> Consume(EventIn notification)
    {
        // No tracking is needed because the lists are only read for their ids. If no list matches,
        // nothing is published and the message is still acknowledged.
        var activeWinnersLists = await _dbContext.WinnersLists
                                                 .AsNoTracking()
                                                 .NotDeleted()
                                                 .Where(x => x.PublisherId == notification.PublisherId &&
                                                             x.Type == WinnerListType.AutomaticBasedOnBalance &&
                                                             x.IsActive)
                                                 .ToListAsync();

        // Each publish is awaited in turn, so an exception from one publish ends the loop before
        // Ack is returned.
        foreach (var activeWinnersList in activeWinnersLists)
        {
            await _bus.Publish(new ByWinnersList.Event(notification.PublisherId, activeWinnersList.Id));
        }

        return BusConsumingResult.Ack;
    }
}
