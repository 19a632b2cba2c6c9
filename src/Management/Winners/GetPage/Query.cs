using Core.Contracts;
using MediatR;
using PublisherBackend.CustomerRating.Dto;

namespace PublisherBackend.CustomerRating.Management.Winners.GetPage;

/// <summary>
/// Page size is bounded between 10 and 100 and defaults to 30 when the request gives none.
/// </summary>
public class Query : IRequest<PageableReadOnlyCollection<Winner>>, IPageableRequest
{
    uint IPageableRequest.MinPageCount => 10;

    uint IPageableRequest.MaxPageCount => 100;

    uint IPageableRequest.DefaultPageCount => 30;
}
