/*
 * Immutable record pairing two Guids, a publisher and a winners list; equality compares both
 * values.
 */
namespace PublisherBackend.CustomerRating.RecalculateWinners.BasedOnBalance.ByWinnersList;

public sealed record Event(
    Guid PublisherId,
    Guid WinnersListId);
