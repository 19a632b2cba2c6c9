/*
 * Immutable pair of start and finish times, with an optional id.
 */
namespace PublisherBackend.CustomerRating.Dto;

public sealed record AcceptDate(DateTime StartedAt, DateTime FinishedAt, Guid? Id = null);
