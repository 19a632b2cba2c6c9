/*
 * Describes a pageable request for one publisher's winners list, with page-size bounds of 10 to
 * 100 and a default of 30.
 */
using Core.Contracts;
using MediatR;
using PublisherBackend.CustomerRating.Dto;

namespace PublisherBackend.CustomerRating.Management.Winners.GetPage;

public class Query : IRequest<PageableReadOnlyCollection<Dto.Winner>>, IPageableRequest
{
    public Guid WinnersListId { get; set; }

    public Guid PublisherId { get; set; }

    public uint Page { get; set; }

    public uint PageCount { get; set; }

    /// <summary>
    /// These bounds are explicit interface members, so they are reachable only through
    /// IPageableRequest.
    /// </summary>
    uint IPageableRequest.MinPageCount => 10;

    uint IPageableRequest.MaxPageCount => 100;

    uint IPageableRequest.DefaultPageCount => 30;
}
