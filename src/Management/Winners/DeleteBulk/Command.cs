/*
 * Request to soft-delete the given winners from one publisher's winners list.
 */
using System;
using System.Collections.Generic;
using MediatR;

namespace PublisherBackend.CustomerRating.Management.Winners.DeleteBulk;

public sealed record Command(Guid WinnersListId, List<Guid> Ids, Guid PublisherId) : IRequest;
