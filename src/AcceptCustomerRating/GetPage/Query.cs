/*
 * Defines the request for one page of customer ratings, scoped to a rating-accept item and a
 * publisher and filtered by visibility.
 */
using MediatR;
using PublisherBackend.CustomerRating.Dto;
using PublisherBackend.Storage.Models;
using Core.Contracts;

namespace PublisherBackend.CustomerRating.AcceptCustomerRating.GetPage;

public sealed record Query : IRequest<PageableReadOnlyCollection<CustomerRating>>, IPageableRequest
{
    public Guid RatingAcceptId { get; set; }
    public Guid PublisherId { get; set; }
    public VisibilityModifierType VisibilityModifier { get; set; }
    public uint Page { get; set; }
    public uint PageCount { get; set; }
    
    /// <summary>
    /// Explicit interface members give paging a window of 10 to 100 items per page with 30 as
    /// default, and keep them off the record's public surface.
    /// </summary>
    uint IPageableRequest.MinPageCount => 10;
    uint IPageableRequest.MaxPageCount => 100;
    uint IPageableRequest.DefaultPageCount => 30;
}
