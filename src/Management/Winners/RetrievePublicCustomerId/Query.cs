/*
 * Request to resolve a customer's public identifier for a publisher, by the given identifier type.
 */
using System;
using MediatR;
using PublisherBackend.Storage.Models;

namespace PublisherBackend.CustomerRating.Management.Winners.RetrievePublicCustomerId;

public sealed record Query(Guid PublisherId, string CustomerId, CustomerIdentifierType CustomerIdentifierType) : IRequest<ResultElement>;
