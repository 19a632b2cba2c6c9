using MediatR;

namespace PublisherBackend.CustomerRating.AcceptCustomerRating.Calculation.ScheduledTask
{
    /// <summary>
    /// Команда на расчёт пользователей, для их сортировки в победителей в джобе.
    /// </summary>
    public sealed record Command(
        Guid? RatingId = null
    ) : IRequest;
}
