/*
 * Takes a customer rating message from the bus, copies its fields onto the calculation command and
 * sends it through MediatR. Any exception is logged as a warning and reported as Failed, otherwise
 * Completed.
 */
using MediatR;
using Microsoft.Extensions.Logging;
using Core.RabbitMqTransport;

namespace PublisherBackend.CustomerRating.AcceptCustomerRating.Calculation.RabbitMQ
{
    public class CalculateConsumer : IBusConsumer<CustomerRatingEvent>
    {
        private readonly ILogger<CalculateConsumer> _logger;
        private readonly IMediator _mediator;

        public CalculateConsumer(ILogger<CalculateConsumer> logger, IMediator mediator)
        {
            _logger = logger;
            _mediator = mediator;
        }

        public async Task<BusConsumingResult> Consume(CustomerRatingEvent message)
        {
            try
            {
                await _mediator.Send(new Command(message.CampaignIds, message.RatingAccepId, message.PublisherId, 
                    message.StartedAt, message.FinishedAt, message.EntryDate, message.NumberOfCalculatedRows, message.IsAverageRank));
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "In segment event handler error has occured");

                // The exception is not rethrown; the transport learns of the failure only through
                // this result.
                return BusConsumingResult.Failed;
            }

            return BusConsumingResult.Completed;
        }
    }
}
