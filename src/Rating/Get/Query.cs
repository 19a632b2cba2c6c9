/*
 * Requests a page of ratings for one publisher, and the nested Request holds the page number and
 * page size.
 */
using MediatR;
using Core.Contracts;
using PublisherBackend.CustomerRating.Dto;

namespace PublisherBackend.CustomerRating.Rating.Get;

public class Query : IRequest<PageableReadOnlyCollection<Dto.Rating>>
{
    public Guid PublisherId { get; set; }

    public Request Paging { get; set; } = new();

    public class Request : IPageableRequest
    {
        public uint Page { get; set; }

        public uint PageCount { get; set; }

        /// <summary>
        /// These explicit interface members set the page size rules: at least 10, at most 100, and
        /// 30 by default.
        /// </summary>
        uint IPageableRequest.MinPageCount => 10;
        uint IPageableRequest.MaxPageCount => 100;
        uint IPageableRequest.DefaultPageCount => 30;
    }
}
