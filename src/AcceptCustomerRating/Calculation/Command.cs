/*
 * A MediatR request with no result that carries campaign, rating-accept and publisher ids, a time
 * window and calculation settings.
 */
using MediatR;
using PublisherBackend.Storage.Models;

namespace PublisherBackend.CustomerRating.AcceptCustomerRating.Calculation;

public sealed record Command(
    List<Guid> CampaignIds,
    Guid RatingAcceptId,
    Guid PublisherId,
    DateTime StartedAt,
    DateTime FinishedAt,
    EntryDateType EntryDate,
    int NumberOfCalculatedRows,
    bool IsAverageRank)
    : IRequest;
