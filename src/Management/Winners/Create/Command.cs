/*
 * Request to add one manually entered winner to a publisher's winners list, answered with the
 * created winner as a DTO.
 */
using PublisherBackend.CustomerRating.Dto;
using MediatR;

namespace PublisherBackend.CustomerRating.Management.Winners.Create;

public sealed record Command(Guid PublisherId, Guid WinnersListId, string CustomerId, int Range, long? CurrentValue, string PrizeName, string Description) : IRequest<Dto.Winner>;
