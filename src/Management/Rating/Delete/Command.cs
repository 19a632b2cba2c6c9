/*
 * MediatR request naming a rating and the publisher expected to own it.
 */
using MediatR;

namespace PublisherBackend.CustomerRating.Management.Rating.Delete;

public sealed record Command(Guid RatingId, Guid PublisherId) : IRequest;
