using Core.Contracts;
using PublisherBackend.CustomerRating.Dto;
using MediatR;

namespace PublisherBackend.CustomerRating.WinnersLists.GetPage
{
    /// <summary>
    /// Запрос для получения страницы любых списков победителей.
    /// </summary>
    public class Query : IPageableRequest, IRequest<PageableReadOnlyCollection<WinnersList>>
    {
        /// <summary>
        /// Page size limits for winner lists: requests are bounded between 10 and 100 items, with
        /// 30 used when none is given.
        /// </summary>
        uint IPageableRequest.MinPageCount { get; } = 10;
        uint IPageableRequest.MaxPageCount { get; } = 100;
        uint IPageableRequest.DefaultPageCount { get; } = 30;
    }
}
