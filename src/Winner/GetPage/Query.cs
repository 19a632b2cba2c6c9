using Core.Contracts;
using PublisherBackend.CustomerRating.Dto;
using MediatR;

namespace PublisherBackend.CustomerRating.Winner.GetPage;

/// <summary>
/// Paging limits for winner pages, exposed only through IPageableRequest.
/// </summary>
public class Query : IRequest<ResultElement<Dto.Winner>>, IPageableRequest
{
    /// <summary>
    /// These values are read only through an IPageableRequest cast, as the lists handler does with
    /// As&lt;IPageableRequest&gt;().
    /// </summary>
    uint IPageableRequest.MinPageCount { get; } = 10;

    uint IPageableRequest.MaxPageCount { get; } = 100;

    uint IPageableRequest.DefaultPageCount { get; } = 30;
}
