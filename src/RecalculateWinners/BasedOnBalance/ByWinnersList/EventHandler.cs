using Core.RabbitMqTransport;
using PublisherBackend.Storage;

namespace PublisherBackend.CustomerRating.RecalculateWinners.BasedOnBalance.ByWinnersList;

/// <summary>
/// Recalculates the places of one balance list after many balances changed.
/// </summary>
public class EventHandler : IBusConsumer<Event>
{
    private readonly PublisherBackendDbContext _dbContext;

    public EventHandler(PublisherBackendDbContext dbContext)
    {
        _dbContext = dbContext;
    }

    public async Task<BusConsumingResult> Consume(Event message)
    {
        await _dbContext.RecalculateRanks(message.PublisherId, message.WinnersListId);
        return BusConsumingResult.Ack;
    }
}
