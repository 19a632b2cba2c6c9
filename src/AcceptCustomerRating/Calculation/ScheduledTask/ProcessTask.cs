using MediatR;
using Core.TimeScheduling;

namespace PublisherBackend.CustomerRating.AcceptCustomerRating.Calculation.ScheduledTask
{
    /// <summary>
    /// Рассчитать пользователей рейтинга в задаче по расписанию.
    /// </summary>
    public class ProcessTask : IScheduledTask
    {
        private readonly IMediator _mediator;

        /// <summary>
        /// .ctor.
        /// </summary>
        public ProcessTask(IMediator mediator)
        {
            _mediator = mediator;
        }

        /// <inheritdoc />
        public async Task ExecuteAsync(CancellationToken cancellationToken)
        {
            // Sends the command with no rating id, so each run covers every live rating.
            await _mediator.Send(new Command(), cancellationToken);
        }
    }
}
