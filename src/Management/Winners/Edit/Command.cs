/*
 * Edit request for one winner: new field values, and at most one of BeforeId or AfterId to
 * reposition it.
 */
using System;
using MediatR;
using PublisherBackend.CustomerRating.Dto;

namespace PublisherBackend.CustomerRating.Management.Winners.Edit;

public sealed record Command(
    Guid WinnerId,
    Guid PublisherId,
    Guid? BeforeId,
    Guid? AfterId,
    long? CurrentValue,
    string PrizeName,
    string Description) : IRequest<Dto.Winner>;
