using Core.Contracts;
using PublisherBackend.CustomerRating.Dto;
using MediatR;

namespace PublisherBackend.CustomerRating.Winner.GetPage;

/// <summary>
/// Paging limits for winner pages, exposed only through IPageableRequest.
/// </summary>
public class Query : IRequest<ResultElement<Dto.Winner>>, IPageableRequest
{
    public Guid WinnersListId { get; set; }

    public Guid PublisherId { get; set; }

    /// <summary>
    /// Narrows the page to winners whose first name, id or masked id contains this text.
    /// </summary>
    public string? CustomerFirstNameOrCustomerIdContainsSubstring { get; set; }

    /// <summary>
    /// The asking customer, whose own place is returned beside the page.
    /// </summary>
    public string? CurrentCustomerId { get; set; }

    public uint Page { get; set; }

    public uint PageCount { get; set; }

    /// <summary>
    /// These values are read only through IPageableRequest, when the handler normalizes the paging.
    /// </summary>
    uint IPageableRequest.MinPageCount { get; } = 10;

    uint IPageableRequest.MaxPageCount { get; } = 100;

    uint IPageableRequest.DefaultPageCount { get; } = 30;
}
